/*
 * Builds a modal edit dialog around a form body, with a bottom bar that holds an error line and
 * the cancel and save buttons, and returns the task from Shell.ShowAsync. The FormBuilder overload
 * builds the body and passes the form's Validate as the check. On save, pending text is committed,
 * validation runs, and only then does the save action run; an exception from save leaves the
 * dialog open with its message shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BelvoRo.UI;

/// <summary>Düzenleme formu modal'ı. Form doğrulanır; geçerse kaydetme eylemi çalışır ve modal kapanır.</summary>
public static class Dialogs
{
    public static Task<bool> EditAsync(string title, FormBuilder form, Action save,
        double width = 640, int columns = 2, string? subtitle = null, FrameworkElement? extra = null)
    {
        // The column count is used only here, to lay out the FormBuilder grid.
        var body = form.Build(columns);
        return EditAsync(title, body, form.Validate, save, width, subtitle, extra);
    }

    public static Task<bool> EditAsync(string title, FrameworkElement body, Func<string?> validate, Action save,
        double width = 640, string? subtitle = null, FrameworkElement? extra = null)
    {
        var root = new DockPanel();

        // Alt şerit: hata metni + Vazgeç/Kaydet.
        var bar = new Border { Padding = new Thickness(24, 14, 24, 18), BorderThickness = new Thickness(0, 1, 0, 0) };
        bar.SetResourceReference(Border.BorderBrushProperty, "SubtleBrush");
        var barRow = new DockPanel();
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12.5, Margin = new Thickness(0, 0, 12, 0) };
        error.SetResourceReference(TextBlock.ForegroundProperty, "DestructiveTextBrush");
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // Actions are docked right and added before the error text, so the error block, as the
        // last child, fills the space left of the buttons.
        DockPanel.SetDock(actions, Dock.Right);
        var cancel = new Button { Content = "Vazgeç", MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
        var ok = new Button { Content = "Kaydet", MinWidth = 110, Style = Shell.Res<Style>("PrimaryButton") };
        actions.Children.Add(cancel);
        actions.Children.Add(ok);
        barRow.Children.Add(actions);
        barRow.Children.Add(error);
        bar.Child = barRow;
        // The bar is added before the ScrollViewer, so it stays pinned to the bottom while the
        // scrolling content, added last, fills the rest.
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);

        var host = new StackPanel { Margin = new Thickness(24, 4, 24, 8) };
        host.Children.Add(body);
        if (extra != null) host.Children.Add(extra);
        root.Children.Add(new ScrollViewer { Content = host, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        void TrySave()
        {
            // Number fields write to their source only on LostFocus, so a value still being typed
            // in the focused box is pushed here before validation reads the source.
            if (Keyboard.FocusedElement is TextBox pending)
                pending.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            var msg = validate();
            // The dialog stays open on a validation message; the text stays until a later attempt
            // replaces it or the dialog closes.
            if (msg != null) { error.Text = msg; return; }
            try
            {
                save();
                Shell.Close(root, true);
            }
            catch (Exception ex)
            {
                // A throwing save skips Shell.Close, so the dialog stays open and shows the
                // exception message instead.
                error.Text = ex.Message;
            }
        }
        ok.Click += (_, _) => TrySave();
        cancel.Click += (_, _) => Shell.Close(root, false);
        // KeyDown bubbles, so controls that handle Enter themselves (barcode box, party picker)
        // see it first and the root only gets an Enter they left unhandled.
        root.KeyDown += (_, e) =>
        {
            // Enter saves, except in a multi-line TextBox, where it starts a new line, and in an
            // open ComboBox, where it commits the highlighted item (which then holds the focus).
            if (e.Key == Key.Enter && Keyboard.FocusedElement is not TextBox { AcceptsReturn: true } &&
                Keyboard.FocusedElement is not (ComboBox { IsDropDownOpen: true } or ComboBoxItem))
            { e.Handled = true; TrySave(); }
        };
        return Shell.ShowAsync(root, title, width, subtitle: subtitle);
    }

    /// <summary>
    /// The color is a resource key, and it is applied as a resource reference so the brush follows
    /// later changes to that resource.
    /// </summary>
    public static TextBlock Text(string text, double fontSize = 13, string color = "TextPrimaryBrush",
        FontWeight? weight = null)
    {
        var t = new TextBlock { Text = text, FontSize = fontSize, FontWeight = weight ?? FontWeights.Normal };
        t.SetResourceReference(TextBlock.ForegroundProperty, color);
        return t;
    }
}
