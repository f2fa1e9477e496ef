/*
 * Profiles the running session for 30 seconds and writes two summary log lines. Record blocks
 * overlapping runs with a static flag, then samples each frame: frame time, native GPU and CPU
 * timings when FrameTimingManager supports them, profiler recorders for GC and main-thread time,
 * and fixed-clock lag. Once a second it also counts particles, enemy actors, ships and items. It
 * reaches the UDP transport's LiteNetLib manager through reflection to measure bandwidth,
 * switching its statistics on for the run. The finally block restores that switch and clears the
 * flag, so an exception does not block later runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Cysharp.Threading.Tasks;
using LiteNetLib;
using PurrNet;
using PurrNet.Transports;
using Unity.Profiling;
using UnityEngine;
using static Unity.Profiling.ProfilerCategory;

namespace Pirateers {
internal static class PirateersPerformanceValidation {
    /// <summary>
    /// True for the whole of a run; it is cleared only on the early missing-session return and in
    /// the finally block.
    /// </summary>
    static bool measuring;

    public static async UniTaskVoid Record() {
        if (measuring) { Debug.LogError("PIRATEERS PROFILE already running"); return; }
        measuring = true;
        var session = PirateersSessionState.Current;
        // The flag is reset here by hand because the try/finally has not been entered yet.
        if (!session) { measuring = false; Debug.LogError("PIRATEERS PROFILE missing session"); return; }
        var frames = new List<float>(16000); var gpu = new List<double>(16000); var cpu = new List<double>(16000);
        // A one-element buffer holds the latest native timing, and lastFrame stores its start
        // timestamp so the same frame is not counted twice.
        var timings = new FrameTiming[1]; ulong lastFrame = 0; bool nativeAvailable = FrameTimingManager.IsFeatureEnabled();
        int invalidGpu = 0, invalidCpu = 0; double maxRejectedGpu = 0, maxRejectedCpu = 0;
        var transport = UnityEngine.Object.FindFirstObjectByType<UDPTransport>();
        // The field name depends on whether this peer is the server. The result is null if there
        // is no transport, the field is missing, or the value is not a LiteNetManager.
        LiteNetManager netManager = transport ? typeof(UDPTransport).GetField(session.isServer ? "_server" : "_client", BindingFlags.Instance|BindingFlags.NonPublic)?.GetValue(transport) as LiteNetManager : null;
        // The earlier statistics setting is kept so the finally block can put it back.
        bool previousStatistics = netManager != null && netManager.EnableStatistics; if (netManager != null) netManager.EnableStatistics = true;
        // Baseline byte counts let the reported rates cover only this window.
        long startSent = netManager?.Statistics.BytesSent ?? 0, startReceived = netManager?.Statistics.BytesReceived ?? 0;
        // The recorders are disposed when the method exits, whichever way it leaves.
        using var gcAlloc = ProfilerRecorder.StartNew(Memory, "GC Allocated In Frame");
        using var gcMemory = ProfilerRecorder.StartNew(Memory, "GC Used Memory");
        using var mainThread = ProfilerRecorder.StartNew(Internal, "Main Thread");
        try {
            // Waits one frame before reading start values: GC memory, which is -1 if unavailable,
            // plus weather, phase and transition id, all kept for start-versus-end comparison.
            await UniTask.NextFrame(PlayerLoopTiming.LastPostLateUpdate); long gcTotal=0,gcMax=0,gcStart=gcMemory.Valid?gcMemory.LastValue:-1; double cpuTotal=0; long cpuMax=0; int particleMax=0,actorMax=0,shipMax=0,itemMax=0; float fixedLag=0,nextSample=0; float start=Time.realtimeSinceStartup; string activeWeather = PirateersWeather.Current ? PirateersWeather.Current.kind.value.ToString() : "Unavailable"; var activePhase=session.phase.value; int transitionId=session.transitionId.value; bool phaseChanged=false;
            // Ends after 30 real seconds, or earlier if the session object is destroyed.
            while (session && Time.realtimeSinceStartup - start < 30f) {
                frames.Add(Time.unscaledDeltaTime*1000f); if (nativeAvailable) { FrameTimingManager.CaptureFrameTimings(); if (FrameTimingManager.GetLatestTimings(1, timings) > 0 && timings[0].frameStartTimestamp!=lastFrame) {
                    // A sample counts only if it is finite and in (0,1000] ms. Zero is dropped
                    // silently; anything else is counted as invalid, and the largest finite
                    // rejected magnitude is kept. The CPU figure is main-thread time minus present
                    // wait.
                    lastFrame=timings[0].frameStartTimestamp; double gpuMs=timings[0].gpuFrameTime, cpuMs=timings[0].cpuMainThreadFrameTime-timings[0].cpuMainThreadPresentWaitTime; if (double.IsFinite(gpuMs)&&gpuMs>0&&gpuMs<=1000) gpu.Add(gpuMs); else if (gpuMs!=0) { invalidGpu++; if (double.IsFinite(gpuMs)) maxRejectedGpu=Math.Max(maxRejectedGpu,Math.Abs(gpuMs)); } if (double.IsFinite(cpuMs)&&cpuMs>0&&cpuMs<=1000) cpu.Add(cpuMs); else if (cpuMs!=0) { invalidCpu++; if (double.IsFinite(cpuMs)) maxRejectedCpu=Math.Max(maxRejectedCpu,Math.Abs(cpuMs)); }
                } }
                // Sticky: once any phase or transition change is seen, it stays true.
                phaseChanged |= session.phase.value != activePhase || session.transitionId.value != transitionId;
                // Negative readings count as zero in the totals, but cpuMax takes the raw value.
                // Main-thread values are divided by 1e6 when reported in milliseconds.
                if (gcAlloc.Valid) { long value=Math.Max(0,gcAlloc.LastValue); gcTotal+=value; gcMax=Math.Max(gcMax,value); } if (mainThread.Valid) { cpuTotal+=Math.Max(0,mainThread.LastValue); cpuMax=Math.Max(cpuMax,mainThread.LastValue); }
                // Records the largest gap, in milliseconds, between frame time and the last
                // fixed-step time.
                fixedLag=Mathf.Max(fixedLag,Mathf.Max(0,Time.time-Time.fixedTime)*1000f);
                // These object searches run once per real second, and only the peak count is kept.
                if (Time.realtimeSinceStartup>=nextSample){nextSample=Time.realtimeSinceStartup+1f;particleMax=Math.Max(particleMax,UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None).Sum(p=>p.particleCount));actorMax=Math.Max(actorMax,UnityEngine.Object.FindObjectsByType<PirateersEnemyActor>(FindObjectsSortMode.None).Length);shipMax=Math.Max(shipMax,PirateersShip.Live.Count);itemMax=Math.Max(itemMax,PirateersItem.Live.Count);}
                await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);
            }
            // If the session vanished or no frames were taken, nothing is logged, but finally
            // still runs. Frame times are sorted so that index Count/2 gives the median and
            // floor(Count*0.95), clamped, gives the 95th percentile; with 1000 frames these are
            // indices 500 and 950. Means divide by total frame count, rates divide by real
            // duration, and -1 marks data that is unavailable.
            if (!session || frames.Count == 0) return; frames.Sort(); float duration=Time.realtimeSinceStartup-start; string weather = PirateersWeather.Current ? PirateersWeather.Current.kind.value.ToString() : "Unavailable"; unchecked { Debug.LogFormat(LogType.Log, LogOption.NoStacktrace, null, "PIRATEERS PERFORMANCE peer={0} authority={1} development=True resolution={2}x{3} cpu={4} gpu={5} duration={6:F2} frames={7} medianMs={8:F2} p95Ms={9:F2} maxMs={10:F2} gcValid={11} gcMeanBytes={12:F0} gcMaxBytes={13} gcMemoryStart={14} gcMemoryEnd={15} cpuValid={16} cpuMeanMs={17:F2} cpuMaxMs={18:F2} socketStats={19} sentBytesPerSecond={20:F0} receivedBytesPerSecond={21:F0} maxParticles={22} maxActors={23} maxShips={24} maxItems={25} maxFixedClockLagMs={26:F2} weather={27}->{28} phase={29}->{30} phaseChanged={31}",Player.NetworkPlayer.Local?Player.NetworkPlayer.Local.Username:"none",session.isServer?"server":"client",Screen.width,Screen.height,SystemInfo.processorType,SystemInfo.graphicsDeviceName,duration,frames.Count,frames[frames.Count/2],frames[Mathf.Min(frames.Count-1,Mathf.FloorToInt(frames.Count*.95f))],frames[frames.Count-1],gcAlloc.Valid,gcAlloc.Valid?(double)gcTotal/frames.Count:-1,gcMax,gcStart,gcMemory.Valid?gcMemory.LastValue:-1,mainThread.Valid,mainThread.Valid?cpuTotal/frames.Count/1.0e6:-1,cpuMax/1.0e6,netManager!=null,netManager!=null?(netManager.Statistics.BytesSent-startSent)/duration:-1,netManager!=null?(netManager.Statistics.BytesReceived-startReceived)/duration:-1,particleMax,actorMax,shipMax,itemMax,fixedLag,activeWeather,weather,activePhase,session.phase.value,phaseChanged); }
            // Both lists must be sorted before Percentile reads them.
            cpu.Sort(); gpu.Sort(); unchecked { Debug.LogFormat(LogType.Log, LogOption.NoStacktrace, null, "PIRATEERS NATIVE TIMING peer={0} enabled={1} gpuSamples={2} gpuMedianMs={3:F2} gpuP95Ms={4:F2} gpuMaxMs={5:F2} activeCpuSamples={6} activeCpuMedianMs={7:F2} activeCpuP95Ms={8:F2} invalidGpuSamples={9} largestRejectedGpuMs={10:F2} invalidCpuSamples={11} largestRejectedCpuMs={12:F2} timingLimitMs=1000",Player.NetworkPlayer.Local?Player.NetworkPlayer.Local.Username:"none",nativeAvailable,gpu.Count,Percentile(gpu,.50f),Percentile(gpu,.95f),gpu.Count>0?gpu[gpu.Count-1]:-1,cpu.Count,Percentile(cpu,.50f),Percentile(cpu,.95f),invalidGpu,maxRejectedGpu,invalidCpu,maxRejectedCpu); }
        } finally { if (netManager != null) netManager.EnableStatistics = previousStatistics; measuring=false; }
    }
    /// <summary>
    /// Expects a sorted list and returns -1 when it is empty. The index is truncated, so 20 samples
    /// at 0.95 select index 19.
    /// </summary>
    static double Percentile(List<double> sorted, float percentile) { if (sorted.Count<=0) return -1; return sorted[Math.Min(sorted.Count-1,(int)(sorted.Count*percentile))]; }
}
}
