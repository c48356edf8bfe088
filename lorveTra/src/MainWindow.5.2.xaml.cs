/*
 * Refreshes an on-screen memory readout from the process's private memory and shows a warning once
 * it exceeds half of the GC's available-memory budget.
 */
using System.Windows.Controls;
using Microsoft.Win32;
using pc;
using lorveTra.Diagnostics;
using lorveTra.Generated;
using lorveTra.Sketching;
using lorveTra.Sketching.Actions;

namespace lorveTra;

using lorveTra.Interaction;
using lorveTra.Rendering;
using System.Diagnostics;
using System.Windows;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    // Shows the current memory use and warns when it is high.
    private void UpdateMemoryWarning()
    {
        // Without the warning text nothing is updated, including the readout.
        if (MemoryText == null)
            return;
        long budget = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        using Process self = Process.GetCurrentProcess();
        // Discards cached process values so the private size read next is current.
        self.Refresh();
        long used = self.PrivateMemorySize64;
        if (MemoryUseText != null)
        {
            // At 1 GiB and above it shows gigabytes, otherwise whole megabytes: 1,610,612,736
            // bytes gives "1.50 GB".
            MemoryUseText.Text = used >= 1_073_741_824L ? $"Memory: {used / 1_073_741_824.0:F2} GB" : $"Memory: {used / 1_048_576.0:F0} MB";
        }
        // A 16 GB budget warns only above 8 GB; a non-positive budget always hides the warning.
        if (budget <= 0 || used <= budget / 2)
        {
            MemoryText.Visibility = Visibility.Collapsed;
            return;
        }
        MemoryText.Text = $"Memory use is high: {used / 1_073_741_824.0:F1} of {budget / 1_073_741_824.0:F0} GB. Undo history keeps copies of edited " +
            "bodies. Consider saving your work.";
        MemoryText.Visibility = Visibility.Visible;
    }

    // The triangle count of one node's mesh plus all its children's.
    private static long SubtreeTris(SceneNode node) => (node.Mesh?.TriangleCount ?? 0) + node.Children.Sum(SubtreeTris);
}
