using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SmartVpn;

/// <summary>Keeps typed and pasted text of a field to printable ASCII.</summary>
public static class AsciiInputFilter
{
    public static void ApplyTo(TextBox box) => Hook(box);

    public static void ApplyTo(PasswordBox box) => Hook(box);

    private static void Hook(Control field)
    {
        field.PreviewTextInput += (_, e) => e.Handled = !IsAscii(e.Text);
        DataObject.AddPastingHandler(field, (_, e) =>
        {
            if (e.DataObject.GetData(DataFormats.UnicodeText) is string s && !IsAscii(s)) e.CancelCommand();
        });
    }

    private static bool IsAscii(string s) => s.All(c => c >= 0x20 && c < 0x7F);
}
