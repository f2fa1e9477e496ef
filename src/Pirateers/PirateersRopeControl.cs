/*
 * Networked rope hauling and rum items for the pirate ship. PirateersRopeControl sends the
 * occupying player's alternating hand presses to the server, at most about every 0.05 s unless the
 * input changes, through WorkServerRpc. The server validates each stroke and calls Haul, and a
 * held tie input fills tieProgress in Update until the rope is knotted and the controller is
 * ejected. PirateersRum starts a timed drink on the server when an interaction completes. When the
 * drink ends it consumes a unit, heals the drinker and marks their PirateersRumFace, and thrown or
 * shot bottles spill fire instead. PirateersRumCarrier stocks its sockets with bottles one frame
 * after spawning, while PirateersRopeLabel and PirateersRumFace are per-frame visuals driven by
 * item state and a synced stain time.
 */
using UnityEngine;
using UnityEngine.Scripting;
using PurrNet;

namespace Pirateers
{
    /// <summary>
    /// Base for rope stations; a subclass supplies Haul, which the server calls once for each
    /// accepted stroke.
    /// </summary>
    [Preserve]
    public abstract class PirateersRopeControl : PirateersHandControl
    {
        public Transform leftHand, rightHand;

        /// <summary>
        /// Starts true, so a rope begins secured; Claimed clears it, and only a finished tie or
        /// TieForHub sets it again.
        /// </summary>
        public SyncVar<bool> tied = new SyncVar<bool>(true);
        public SyncVar<float> tieProgress = new SyncVar<float>();
        public SyncVar<int> strokeCount = new SyncVar<int>();
        /// <summary>
        /// -1 means neither hand plays the pull dip.
        /// </summary>
        public SyncVar<int> shownHand = new SyncVar<int>(-1);
        /// <summary>
        /// Server time of the last accepted stroke; Update bends the matching hand for 0.3 s after
        /// it.
        /// </summary>
        public SyncVar<double> pullAt = new SyncVar<double>();

        /// <summary>
        /// lastHand and previousStroke are the server's stroke history passed to
        /// PirateersMechanismRules.Stroke; Claimed resets both to these starting values.
        /// </summary>
        protected int lastHand = -1;
        double previousStroke = -10;
        /// <summary>
        /// tieStarted of 0 means no tie is in progress; lastTiePulse is when the latest tie-held
        /// RPC arrived, and Update cancels the tie if none arrives for 0.2 s.
        /// </summary>
        double tieStarted, lastTiePulse;
        float nextSend;
        /// <summary>
        /// nextSend and localTie throttle client sends; firstFrame makes presses on the first
        /// operated frame after the rope becomes occupied count as nothing, since Update sets it
        /// back to true while unoccupied.
        /// </summary>
        bool localTie, firstFrame = true;
        protected abstract void Haul();
        public override string ControlHint => "Alternate Main / Secondary to haul · hold F / Y to tie · X / B lets go";
        public override string Prompt => tied.value ? "Untie and grip rope" : "Grip rope · unsecured rope runs out";

        protected override void Claimed()
        {
            // Taking the rope unties it and wipes stroke and tie state, so a new holder starts
            // fresh.
            tied.value = false; lastHand = -1; previousStroke = -10;
            tieStarted = lastTiePulse = 0; tieProgress.value = 0;
        }

        protected override void Released()
        {
            // Letting go drops any partial tie but keeps tied and the stroke history.
            tieProgress.value = 0; tieStarted = 0;
        }

        protected override void Operate(Player.PlayerMotor motor)
        {
            // True only when a PirateersHandInput component exists and reports TieHeld.
            bool holding = motor.GetComponent<PirateersHandInput>() is { TieHeld: true };
            int press = -1;
            if (!firstFrame)
            {
                // Main wins if both buttons are pressed in the same frame.
                if (motor.GetAction("MainInteract").WasPressedThisFrame()) press = 0;
                else if (motor.GetAction("SecondaryInteract").WasPressedThisFrame()) press = 1;
            }
            firstFrame = false;
            // Skips the RPC only when nothing changed and under 0.05 s has passed; a held tie is
            // therefore resent about every 0.05 s, well inside the server's 0.2 s timeout.
            if (press < 0 && holding == localTie && Time.unscaledTime < nextSend) return;
            WorkServerRpc(press, holding);
            nextSend = Time.unscaledTime + .05f; localTie = holding;
        }

        protected override void Update()
        {
            base.Update();
            if (!IsOccupied) firstFrame = true;
            if (isServer && IsOccupied && tieStarted > 0)
            {
                double now = PirateersWater.Seconds;
                if (now - lastTiePulse > .2) { tieStarted = 0; tieProgress.value = 0; }
                else
                {
                    // Progress is elapsed tie time over TieSeconds, clamped; holding for half of
                    // TieSeconds gives 0.5.
                    tieProgress.value = Mathf.Clamp01((float)(now - tieStarted) / PirateersMechanismRules.TieSeconds);
                    if (tieProgress.value >= 1)
                    {
                        // On completion the rope is tied, every client hears the knot, and the
                        // controller is pushed off.
                        tied.value = true; KnotObserversRpc(); ServerExit(Controller);
                    }
                }
            }
            float age = (float)(PirateersWater.Seconds - pullAt.value);
            // Within 0.3 s of a pull the hand follows a sine arc peaking at 0.22 at 0.15 s; at age
            // 0.075 it is sin(π/4)·0.22 ≈ 0.156, and negative or later ages give 0.
            float hand = age >= 0 && age < .3f ? Mathf.Sin(age / .3f * Mathf.PI) * .22f : 0;
            // Only the hand matching shownHand is lowered; x of ±0.12 and z of 0.15 stay fixed.
            if (leftHand) leftHand.localPosition = new Vector3(-.12f, -(shownHand.value == 0 ? hand : 0), .15f);
            if (rightHand) rightHand.localPosition = new Vector3(.12f, -(shownHand.value == 1 ? hand : 0), .15f);
        }

        [ServerRpc(requireOwnership: false)]
        void WorkServerRpc(int hand, bool tie, RPCInfo info = default)
        {
            if (!Authorized(info)) return;
            double now = PirateersWater.Seconds;
            // A tie message only refreshes the pulse and, on the first one, records the start; it
            // never counts as a stroke.
            if (tie)
            {
                lastTiePulse = now;
                if (tieStarted <= 0) tieStarted = now;
                return;
            }
            // Any non-tie message, including one sent just because the tie was released, cancels
            // tie progress before stroke checks.
            tieStarted = 0; tieProgress.value = 0;
            if (!PirateersMechanismRules.Stroke(hand, lastHand, now, previousStroke)) return;
            // An accepted stroke updates history, drives the hand animation on clients and the
            // stroke counter, then hauls and plays the rope sound.
            lastHand = hand; shownHand.value = hand; pullAt.value = now; previousStroke = now;
            strokeCount.value++; Haul(); PullObserversRpc();
        }

        [ObserversRpc(runLocally:true)]
        void PullObserversRpc() { PirateersMechanismAudio.Emit(transform.position, "Rope"); }

        [ObserversRpc(runLocally:true)]
        void KnotObserversRpc() { PirateersMechanismAudio.Emit(transform.position, "Knot"); }

        /// <summary>
        /// Server-only; secures the rope without touching stroke history or ejecting anyone.
        /// </summary>
        public void TieForHub() { if (isServer) { tied.value = true; tieProgress.value = 0; } }
    }

    // Shows the item's label while it lies dropped or socketed, turned toward the main camera.
    public sealed class PirateersRopeLabel : MonoBehaviour
    {
        public TMPro.TMP_Text label;
        PirateersItem item;

        void Awake() => item = GetComponent<PirateersItem>();

        void LateUpdate()
        {
            // Visible only while the item has a Physical with no holders and is Free or Socketed.
            if (!label || !item) return;
            label.text = item.ItemLabel;
            bool visible = item.Physical && item.Physical.HolderCount == 0 && item.Physical.State is
                Physical.PhysicalItemState.Free or Physical.PhysicalItemState.Socketed;
            label.enabled = visible;
            Camera cam = Camera.main;
            // Copies the camera rotation so the text faces the view.
            if (cam) label.transform.rotation = cam.transform.rotation;
        }
    }

    // Drinkable rum bottle: a timed drink heals and stains the drinker; a thrown
    // or shot bottle spills fire.
    [Preserve]
    public sealed class PirateersRum : Interaction.HeldItemInteraction, Player.IPhysicalThrownImpactPolicy, Physical.IPhysicalCarryPosePolicy
    {
        public AudioClip gulp;


        [Min(.3f)] public float drinkDuration = 1.3f;
        [Range(0, 1)] public float gulpVolume = .15f;
        /// <summary>
        /// -1000 is the "no drink" value; checks use &gt; -999 to tell a real start time from it.
        /// </summary>
        public SyncVar<double> drinkStarted = new SyncVar<double>(-1000);
        Interaction.InteractionController drinker;
        /// <summary>
        /// The drinkStarted value whose gulp already played, so each client plays the gulp at most
        /// once per drink.
        /// </summary>
        double heard = -1000;

        public bool Drinking => drinkStarted.value > -999 && PirateersWater.Seconds - drinkStarted.value < drinkDuration;
        /// <summary>
        /// Stowable only for paid, stowable rum with units left that is not mid-drink.
        /// </summary>
        public static bool CanStow(PirateersItem item) => item &&
            item.definition && item.definition.kind == PirateersItemKind.Rum &&
            item.definition.stowable && !item.Unpaid && item.units.value > 0 &&
            !(item.GetComponent<PirateersRum>() is { Drinking: true });

        // Raise, hold, return over the drink's duration.
        public static float DrinkBlend(float age, float duration)
        {
            float t = age / Mathf.Max(.01f, duration);
            // The curve rises over the first 30% and falls over the last 25%, and SmoothStep
            // clamps the middle to 1. With duration 1.3 and age 0.195, t = 0.15 and min(0.5, 3.4)
            // = 0.5, so the blend is 0.5.
            return t is < 0 or > 1 ? 0 : Mathf.SmoothStep(0, 1, Mathf.Min(t / .30f, (1 - t) / .25f));
        }

        float Blend => DrinkBlend((float)(PirateersWater.Seconds - drinkStarted.value), drinkDuration);
        /// <summary>
        /// Moves the bottle from its rest offset toward a fixed mouth pose by the drink blend.
        /// </summary>
        public Vector3 DrinkOffset(Vector3 rest) => Vector3.Lerp(rest, new Vector3(.08f, -.14f, .32f), Blend);

        // Tips the bottle forward with a slight roll while drinking.
        public Quaternion CarryRotation(Quaternion requested) =>
            requested * Quaternion.Euler(-108 * Blend, 0, 10 * Blend);

        // Requires active possession of this exact networked item and enough units.
        public void ServerDrink(Interaction.InteractionController player)
        {
            var item = GetComponent<Physical.PhysicalItem>(); var owned = GetComponent<PirateersItem>();
            // Refused while a drink runs, or when the player is not holding this item, it is
            // unpaid or it has no units; the drinker is kept only on the server.
            if (!isServer || Drinking || !player || !item || !item.IsHeldBy(player) ||
                !owned || owned.Unpaid || owned.units.value < 1) return;
            drinker = player; drinkStarted.value = PirateersWater.Seconds;
        }

        protected override void OnInteractionCompleted(Interaction.InteractionController player)
        {
            base.OnInteractionCompleted(player);
            ServerDrink(player);
        }

        void Update()
        {
            double age = PirateersWater.Seconds - drinkStarted.value;
            // Every client plays the gulp once 40% of the way through a drink.
            if (drinkStarted.value > -999 && age >= drinkDuration * .40f && age < drinkDuration && heard != drinkStarted.value)
            {
                heard = drinkStarted.value;
                if (gulp && Mosaic.Audios.Runtime.AudioSystem.Service != null)
                    Mosaic.Audios.Runtime.AudioSystem.Service.Play(new Mosaic.Audios.Runtime.Core.Requests.Abstractions.AudioRequest
                    {
                        Key = "Pirateers/RumGulp",
                        ChannelKey = "SFX",
                        Clip = gulp,
                        SourceData = new Mosaic.Audios.Runtime.Core.Requests.Abstractions.AudioSourceData
                        {
                            Position = transform.position,
                            SpatialBlend = 1,
                            MinDistance = 1,
                            MaxDistance = 12,
                            DopplerLevel = 0,
                            BaseVolume = gulpVolume
                        }
                    });
            }

            if (!isServer || !drinker) return;
            var physical = GetComponent<Physical.PhysicalItem>();
            // Dropping or handing off the bottle mid-drink cancels it without consuming a unit.
            if (!physical || !physical.IsHeldBy(drinker)) { drinker = null; drinkStarted.value = -1000; return; }
            if (age < drinkDuration) return;
            var item = GetComponent<PirateersItem>();
            // A finished drink takes one unit, heals 25, stains the face, and destroys the bottle
            // when it is empty; state resets either way.
            if (item && item.Consume(1))
            {
                drinker.GetComponent<Physical.NetworkHealth>()?.ServerHeal(25);
                drinker.GetComponent<PirateersRumFace>()?.ServerSplash();
                if (item.units.value == 0) item.DestroyItem();
            }
            drinker = null; drinkStarted.value = -1000;
        }

        public bool ResolveThrownImpact(Collision collision)
        {
            var item = GetComponent<PirateersItem>(); var session = PirateersSessionState.Current;
            // Returns true after spilling fire at the first contact point and destroying the
            // bottle; otherwise returns false and changes nothing.
            if (!isServer || !session || session.IsTransitioning || !item || item.Unpaid) return false;
            PirateersFire fire = session.GetComponent<PirateersFire>(); if (!fire) return false;
            fire.Spill(collision.GetContact(0).point, false); item.DestroyItem(); return true;
        }

        public void Shot()
        {
            var item = GetComponent<PirateersItem>(); var session = PirateersSessionState.Current;
            if (!isServer || !session || session.IsTransitioning || !item || item.Unpaid) return;
            PirateersFire fire = session.GetComponent<PirateersFire>(); if (!fire) return;
            // Spills at the bottle's own position, passing true where a thrown impact passes
            // false.
            fire.Spill(transform.position, true); item.DestroyItem();
        }
    }

    // Rum crate: stocks its cells with bottles on spawn and destroys its contents on despawn.
    [Preserve]
    public sealed class PirateersRumCarrier : NetworkBehaviour
    {
        public Physical.ItemSocket[] cells;
        public GameObject bottlePrefab;
        [Range(0, 10)] public int initialBottles = 10;
        public Bounds packingBounds = new Bounds(new Vector3(0, .28f, 0), new Vector3(1.05f, .56f, 1.85f));
        /// <summary>
        /// Yields the PirateersItem in each occupied cell, skipping empty or null cells.
        /// </summary>
        public System.Collections.Generic.IEnumerable<PirateersItem> Contents
        {
            get
            {
                if (cells == null) yield break;
                foreach (var c in cells) if (c && c.Occupant && c.Occupant.TryGetComponent(out PirateersItem item)) yield return item;
            }
        }
        /// <summary>
        /// Finds the carrier above the socket currently holding the item, or null if the item is
        /// not socketed.
        /// </summary>
        public static PirateersRumCarrier ContainerOf(PirateersItem item)
        {
            if (!item || !item.Physical || !item.Physical.Socket) return null;
            return item.Physical.Socket.GetComponentInParent<PirateersRumCarrier>();
        }
        public SyncVar<bool> stocked = new SyncVar<bool>(false);
        protected override void OnSpawned() { if (isServer) Fill().Forget(); }

        async Cysharp.Threading.Tasks.UniTaskVoid Fill()
        {
            // Waits one frame, then rechecks that the carrier still exists, is spawned and is on
            // the server.
            await Cysharp.Threading.Tasks.UniTask.Yield();
            if (!this || !isSpawned || !isServer || !bottlePrefab || cells == null) return;
            var self = GetComponent<PirateersItem>();
            // Fills at most min(initialBottles, cells.Length) cells, skipping occupied ones so
            // existing bottles are not duplicated.
            for (int i = 0; i < Mathf.Min(initialBottles, cells.Length); i++)
                if (cells[i] && !cells[i].Occupant)
                {
                    var go = UnityProxy.Instantiate(bottlePrefab, cells[i].transform.position, Quaternion.identity);
                    UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, gameObject.scene);
                    var spawned = go.GetComponent<PirateersItem>();
                    // Bottles inherit the crate's merchandise and purchased values before Spawn,
                    // so they spawn with them.
                    spawned.merchandise.value = self.merchandise.value; spawned.purchased.value = self.purchased.value;
                    networkManager.Spawn(go);
                    if (spawned.purchased.value) spawned.Physical.ServerMarkShopPurchased();
                    // A bottle that cannot be placed is destroyed and logged; stocked is still set
                    // afterwards.
                    if (!cells[i].ServerPlace(spawned.Physical)) { spawned.DestroyItem(); Debug.LogError($"Rum bottle does not fit carrier cell {i}", this); }
                }
            stocked.value = true;
        }

        protected override void OnDespawned()
        {
            // Contents is copied into a list first so destroying items does not change the sockets
            // being enumerated.
            if (isServer) foreach (var item in new System.Collections.Generic.List<PirateersItem>(Contents))
                if (item) item.DestroyItem();
            base.OnDespawned();
        }
    }

    // Rum stain on a player's face, set by the server and cleared after a while or
    // when the mouth goes underwater unshielded. The owner does not see it.
    [Preserve]
    public sealed class PirateersRumFace : NetworkBehaviour
    {
        public Transform mouth;
        public Renderer drops;


        [Min(1)] public float stainSeconds = 180;
        [Min(.1f)] public float fadeSeconds = 15;
        public Color tint = new Color(.65f, .72f, .23f, 1);
        /// <summary>
        /// -1000 means unstained, matching the &gt; -999 checks.
        /// </summary>
        public SyncVar<double> stainedAt = new SyncVar<double>(-1000);
        MaterialPropertyBlock properties;
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor"), ColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// With 180 s and a 15 s fade, age 170 gives 10/15 ≈ 0.67, ages below 165 give 1, and 180
        /// or more gives 0.
        /// </summary>
        public static float Opacity(float age, float duration, float fade) =>
            age >= 0 && age < duration ? Mathf.Clamp01((duration - age) / Mathf.Max(.01f, fade)) : 0;

        public void ServerSplash() { if (isServer) stainedAt.value = PirateersWater.Seconds; }

        void LateUpdate()
        {
            // The server clears the stain when it expires or when the mouth is below the water
            // surface and not shielded.
            if (isServer && stainedAt.value > -999 && (PirateersWater.Seconds - stainedAt.value >= stainSeconds ||
                mouth && PirateersWater.Current && mouth.position.y < PirateersWater.Current.Height(mouth.position) &&
                !PirateersHull.IsOceanShielded(mouth.position))) stainedAt.value = -1000;
            if (!drops) return;
            float opacity = stainedAt.value > -999 ? Opacity((float)(PirateersWater.Seconds - stainedAt.value), stainSeconds, fadeSeconds) : 0;
            // The owner's own stain drops are always hidden.
            drops.enabled = opacity > 0 && !isOwner;
            if (opacity <= 0) return;
            properties ??= new MaterialPropertyBlock();
            Color color = tint; color.a *= opacity;
            // Both _BaseColor and _Color are set so the tint applies whichever of the two the
            // shader uses.
            properties.SetColor(BaseColor, color); properties.SetColor(ColorId, color);
            drops.SetPropertyBlock(properties);
        }
    }
}
