/*
 * Builds the status bar text from the current selection, the scene's triangle total and graphics
 * info, then refreshes a memory readout. A warning banner appears once the process's private
 * memory passes half of the GC's available-memory limit. UpdateStatus calls UpdateMemoryWarning at
 * its end, so every status refresh also refreshes memory.
 */
using System;
using System.Numerics;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using Microsoft.Win32;

namespace lorveTra;

public partial class MainWindow : Window
{
    private void UpdateStatus()
    {
        // When the status text control is absent nothing is updated, including the memory readout.
        if (StatusText is null) return;
        string sel;
        if (_scene.Selected is { } n)
        {
            if (_scene.Selection.Count > 1)
                sel = $"{_scene.Selection.Count} selected";
            else
            {
                var m = n.Mesh;
                // A node without a mesh is reported as a group, and SubtreeTris sums triangles
                // recursively over its whole subtree.
                sel = m is null ? $"{n.Name}: group, {SubtreeTris(n):N0} tris"
                                : $"{n.Name}: {m.VertexCount:N0} verts, {m.TriangleCount:N0} tris";
            }
        }
        else sel = "No selection";
        // Every node in the scene is summed (Scene.Nodes walks the whole tree), a node without a
        // mesh counts as zero, and the 0L keeps the sum in long.
        var total = _scene.Nodes.Sum(static n2 => n2.Mesh?.TriangleCount ?? 0L);
        StatusText.Text = $"{sel}  |  {total:N0} tris total  |  {_gl.GlInfo}  |  " +
            "LMB: select/drag handle, RMB: orbit, MMB: pan, wheel: zoom, Q/W/E/R/B: select/move/rotate/scale/sculpt";

        UpdateMemoryWarning();
    }

    private void UpdateMemoryWarning()
    {
        if (MemoryText is null) return;

        var mem = GC.GetGCMemoryInfo();
        var limit = mem.TotalAvailableMemoryBytes;

        using var process = Process.GetCurrentProcess();
        // Refresh discards the process object's cached figures so the private-bytes value is
        // current.
        process.Refresh();
        var usage = process.PrivateMemorySize64;

        // Show the numeric usage readout always, so users can check before a
        // problem starts.
        if (MemoryUseText is not null)
            MemoryUseText.Text = usage >= 1024L * 1024 * 1024
                ? $"Memory: {usage / (1024.0 * 1024 * 1024):F2} GB"
                : $"Memory: {usage / (1024.0 * 1024):F0} MB";

        // The warning banner is only about being close to the limit; until then
        // stay out of the way.
        if (limit <= 0 || usage <= limit / 2)
        {
            // With a 16 GB limit, 8 GB keeps the banner hidden and 8.5 GB shows "8.5 of 16 GB"; a
            // limit of zero or less also hides it.
            MemoryText.Visibility = Visibility.Collapsed;
            return;
        }

        static double Gb(long b) => b / (1024.0 * 1024 * 1024);
        MemoryText.Text =
            $"Memory use is high: {Gb(usage):F1} of {Gb(limit):F0} GB. " +
            "Undo history keeps copies of edited bodies. Consider saving your work.";
        MemoryText.Visibility = Visibility.Visible;
    }

    /// <summary>Total triangle count in a node's subtree.</summary>
    private static long SubtreeTris(SceneNode node)
        => (node.Mesh?.TriangleCount ?? 0) + node.Children.Sum(SubtreeTris);
}
