/*
 * Holds an activation outcome record and a borderless scroll container that resizes its content to
 * the client width whenever the container resizes and once loading completes.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace ExcelWorksForRhino;

internal sealed record KeygenMachineActivationResult(bool Success, string Message, string? MachineId);

internal sealed class LicensingScrollable : Scrollable
{
  public LicensingScrollable()
  {
    Border = BorderType.None;
    ExpandContentWidth = true;

    SizeChanged += (_, _) => FitWidth();
    LoadComplete += (_, _) => FitWidth();
  }

  private void FitWidth()
  {
    if (Content == null || ClientSize.Width <= 0)
      return;

    // Reserves 24 units, so a client width of 300 gives 276; the result is at least 1.
    int target = Math.Max(1, ClientSize.Width - 24);
    if (Content.Width != target)
      Content.Width = target;
  }
}
