/*
 * Shows text in a resizable, read-only, word-wrapped dialog that has a single Close button.
 */
using Eto.Drawing;
using Eto.Forms;

namespace ExcelWorksForRhino;

internal sealed class TextViewerDialog : Dialog
{
    public TextViewerDialog(string title, string text)
    {
        Title = title;
        ClientSize = new Size(980, 680);
        MinimumSize = new Size(760, 520);
        Resizable = true;

        var body = new TextArea
        {
            Text = text,
            ReadOnly = true,
            Wrap = true,
            Font = new Font(SystemFont.Default, 11)
        };

        var close = new Button { Text = "Close" };
        close.Click += (_, _) => Close();

        Content = new StackLayout
        {
            Padding = 16,
            Spacing = 10,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                new StackLayoutItem(body, true),
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalContentAlignment = HorizontalAlignment.Right,
                    Items = { close }
                }
            }
        };

        // Making Close the abort button lets the Escape key close the dialog as well.
        AbortButton = close;
    }
}
