/*
 * Gathers facts about the process, the OS and the WPF render tier into a snapshot, and uses them
 * to choose between the Performance and Quality chart profiles. Capture reads everything fresh on
 * each call and stores nothing between calls. ResolveProfile makes the decision from a snapshot
 * and is pure. ShouldUsePerformanceProfile and FormatSupportLines each take a new snapshot. A
 * session counts as remote if either the system-metric query or the SESSIONNAME pattern says so.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Media;
using GalteVan.Core.Enums;

namespace GalteVan.Core.Services;

public static class ChartRenderEnvironmentService
{
    /// <summary>
    /// Passed to GetSystemMetrics by IsRemoteSession; a nonzero result is read as a remote session.
    /// </summary>
    private const int RemoteSessionMetric = 0x1000;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    public static ChartRenderEnvironmentSnapshot Capture()
    {
        // A missing variable becomes an empty string, which IsRemoteSessionName treats as not
        // remote.
        var sessionName = Environment.GetEnvironmentVariable("SESSIONNAME") ?? string.Empty;
        var remoteSession = IsRemoteSession() || IsRemoteSessionName(sessionName);
        // WPF reports the rendering tier in the high 16 bits of RenderCapability.Tier, so the
        // shift leaves just the tier number, for example 0x00020000 becomes 2.
        var tier = RenderCapability.Tier >> 16;

        return new ChartRenderEnvironmentSnapshot(
            RuntimeInformation.OSDescription,
            RuntimeInformation.FrameworkDescription,
            RuntimeInformation.ProcessArchitecture.ToString(),
            Environment.Is64BitProcess,
            Environment.ProcessorCount,
            remoteSession,
            sessionName,
            tier,
            tier <= 0,
            "SKElement/raster/cpu");
    }

    public static bool ShouldUsePerformanceProfile(ChartRenderProfile configuredProfile)
    {
        // Passes false for slow frames, so only the configured value, a remote session or a low
        // tier can select Performance here.
        return ResolveProfile(
            configuredProfile,
            Capture(),
            adaptiveSlowFramesActive: false)
            == ChartRenderProfile.Performance;
    }

    public static ChartRenderProfile ResolveProfile(
        ChartRenderProfile configuredProfile,
        ChartRenderEnvironmentSnapshot environment,
        bool adaptiveSlowFramesActive)
    {
        // An explicit Performance or Quality setting always wins; any other enum value falls
        // through to automatic detection.
        if (configuredProfile is ChartRenderProfile.Performance or ChartRenderProfile.Quality)
            return configuredProfile;

        return environment.RemoteSession ||
            environment.LowRenderTier ||
            adaptiveSlowFramesActive
                ? ChartRenderProfile.Performance
                : ChartRenderProfile.Quality;
    }

    public static IEnumerable<string> FormatSupportLines()
    {
        // The iterator is lazy, so Capture runs on the first enumeration and runs again on every
        // later enumeration.
        var snapshot = Capture();
        yield return $"OS: {snapshot.OSDescription}";
        yield return $"Framework: {snapshot.FrameworkDescription}";
        yield return $"Process architecture: {snapshot.ProcessArchitecture}";
        yield return $"Process 64-bit: {snapshot.Is64BitProcess}";
        yield return $"CPU count: {snapshot.ProcessorCount}";
        yield return $"Remote session: {snapshot.RemoteSession}";
        yield return $"Session name: {snapshot.SessionName}";
        yield return $"WPF render tier: {snapshot.WpfRenderTier}";
        yield return $"Low render tier: {snapshot.LowRenderTier}";
        yield return $"Chart backend: {snapshot.ChartBackend}";
    }

    private static bool IsRemoteSessionName(string sessionName)
    {
        if (string.IsNullOrWhiteSpace(sessionName))
            return false;

        // All matches ignore case, so a name such as "rdp-tcp#3" counts as remote.
        return sessionName.StartsWith("RDP-", StringComparison.OrdinalIgnoreCase) ||
            sessionName.Contains("RDP", StringComparison.OrdinalIgnoreCase) ||
            sessionName.Contains("ICA", StringComparison.OrdinalIgnoreCase) ||
            sessionName.Contains("TERMSRV", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRemoteSession()
    {
        // Any exception from the native call, such as user32.dll not being loadable, yields false
        // instead of failing Capture.
        try { return GetSystemMetrics(RemoteSessionMetric) != 0; }
        catch { return false; }
    }
}

public sealed record ChartRenderEnvironmentSnapshot(
    string OSDescription,
    string FrameworkDescription,
    string ProcessArchitecture,
    bool Is64BitProcess,
    int ProcessorCount,
    bool RemoteSession,
    string SessionName,
    int WpfRenderTier,
    bool LowRenderTier,
    string ChartBackend);
