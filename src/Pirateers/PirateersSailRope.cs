using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Pirateers
{
  /// <summary>Rope that hauls the ship's sail open, one stroke at a time.</summary>
  [Preserve]
  public sealed class PirateersSailRope : PirateersRopeControl
  {
    public Transform canvas;
    public Transform gathered;
    public LineRenderer runningRope;
    public Vector3 canvasTop = new Vector3(0f, 6.4f, 1.5f);
    [Min(.1f)] public float canvasWidth = 4f;
    [Min(.1f)] public float canvasHeight = 2.8f;
    private double previousStroke = -10;
    private bool skipEntryClick;
    public override string LeaveNoun => "sail rope";
    public override string Prompt => "Grip sail rope";
    public override string ControlHint => "Q / G: fully open sail · alternate LMB / RMB: raise · WASD: leave";
    public override Vector2 FilterLook(Vector2 input) { return Vector2.zero; }

    public override Transform CameraAnchor
    {
      get
      {
        if (!cameraAnchor || !canvas) return null;
        cameraAnchor.position = SeatAnchor.position + transform.up * 1.6f;
        cameraAnchor.rotation = Quaternion.LookRotation(
          canvas.parent.TransformPoint(canvasTop - Vector3.up * canvasHeight * .45f)
          - cameraAnchor.position, transform.up);
        return cameraAnchor;
      }
    }

    protected override void Claimed()
    {
      // Grasping the rope resets the stroke rhythm; the click that opened
      // rope mode is skipped.
      tied.value = true;
      lastHand = -1;
      previousStroke = -10;
      skipEntryClick = true;
    }

    protected override void Released()
    {
      // Letting go keeps the rope tied, so the sail stays as it is.
      tied.value = true;
    }

    protected override void Operate(Player.PlayerMotor motor)
    {
      var input = motor.GetComponent<PirateersHandInput>();
      if (!input) return;
      // Any movement input leaves the rope, taking priority over dropping and hauling in the same
      // frame.
      if (motor.GetAction("Move").ReadValue<Vector2>().sqrMagnitude > .01f)
      {
        SailWorkServerRpc(-1, false, true);
        return;
      }

      if (input.Drop.WasPressedThisFrame())
      {
        // Clicks are consumed so the drop key press cannot also count as a haul stroke elsewhere
        // this frame.
        input.ConsumeClicks();
        SailWorkServerRpc(-1, true, false);
        skipEntryClick = false;
        return;
      }
      if (skipEntryClick)
      {
        // The mouse click that opened rope mode is not a sail haul.
        skipEntryClick = false;
        return;
      }
      if (input.ClicksConsumed) return;
      // The left button wins when both are pressed in the same frame.
      var hand = input.Click(0).WasPressedThisFrame() ? 0
        : input.Click(1).WasPressedThisFrame() ? 1 : -1;
      if (hand < 0) return;
      input.ConsumeClicks();
      SailWorkServerRpc(hand, false, false);
    }

    // The rope is hauled with alternating mouse buttons; the server checks
    // the alternation and timing of each stroke.
    [ServerRpc(requireOwnership: false)]
    private void SailWorkServerRpc(int hand, bool release, bool exit, RPCInfo info = default)
    {
      if (!Authorized(info)) return;
      if (exit) { ServerExit(Controller); return; }
      if (release)
      {
        // Dropping the rope opens the sail fully and resets the stroke rhythm.
        ship.sail.value = 1f;
        tied.value = true;
        lastHand = -1;
        previousStroke = -10;
        return;
      }
      var now = PirateersWater.Seconds;
      // A fully furled sail (value near zero) cannot be hauled; strokes that fail the alternation
      // or timing rule change nothing, including the last hand and stroke time.
      if (ship.sail.value < .0001f ||
        !PirateersMechanismRules.Stroke(hand, lastHand, now, previousStroke)) return;
      // Hand and time are recorded only after a stroke is accepted, so the next stroke is judged
      // against the last valid one.
      lastHand = hand;
      previousStroke = now;
      shownHand.value = hand;
      pullAt.value = now;
      // The stroke counter and pull time are synced values that observers can use to animate the
      // pull.
      strokeCount.value++;
      Haul();
      PullSoundObserversRpc();
    }

    [ObserversRpc(runLocally: true)]
    private void PullSoundObserversRpc()
    {
      PirateersMechanismAudio.Emit(transform.position, "Rope");
    }

    protected override bool Available
    {
      get
      {
        if (ship)
        {
          var rig = ship.GetComponent<PirateersEquipmentRig>();
          // Without an equipment rig carrying a sail, the rope cannot be used.
          return rig is object && rig.HasSail;
        }
        return false;
      }
    }

    protected override void Haul()
    {
      ship.sail.value = PirateersMechanismRules.SailPull(ship.sail.value);
    }

    protected override void Update()
    {
      base.Update();
      if (!ship) return;
      // The synced sail value is clamped here so out-of-range values never flip or overgrow the
      // cloth.
      var exposed = Mathf.Clamp01(ship.sail.value);
      ApplyCanvasPresentation(exposed);
      if (runningRope && canvas)
      {
        // Three points: the rope's hand end, a block near the left side of the canvas top, then
        // the middle of the canvas's top edge.
        runningRope.positionCount = 3;
        runningRope.SetPosition(0, transform.position);
        runningRope.SetPosition(1, canvas.parent.TransformPoint(
          canvasTop + new Vector3(-canvasWidth * .275f, .1f, 0)));
        runningRope.SetPosition(2, canvas.position + canvas.up * canvas.localScale.y * .5f);
      }
    }

    public void ApplyCanvasPresentation(float exposed)
    {
      exposed = Mathf.Clamp01(exposed);
      // Widths and heights are floored at 0.1 so a bad inspector value cannot collapse the cloth.
      float width = Mathf.Max(.1f, canvasWidth), height = Mathf.Max(.1f, canvasHeight);
      // The cloth grows downward from the top of the canvas as the rope is
      // worked.
      if (canvas)
      {
        // Height is floored at 0.025 so a closed sail stays a thin visible strip, e.g. exposed 0.5
        // with height 2.8 gives 1.4.
        canvas.localScale = new Vector3(width, Mathf.Max(.025f, height * exposed), .018f);
        // Moving the centre down by half the shown height keeps the top edge fixed at canvasTop.
        canvas.localPosition = canvasTop - Vector3.up * (height * .5f * exposed);
      }
      // The gathered bundle shrinks as the sail opens. It is presentation only.
      if (gathered)
      {
        gathered.localPosition = canvasTop;
        gathered.localScale = new Vector3(
          width, .03f + .1f * (1 - exposed), .08f);
      }
    }
  }
}
