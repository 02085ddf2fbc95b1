/*
 * Adds a metrics section to a record's editor: a heading, three numeric boxes for views, likes and
 * comments prefilled from the record's stored metrics, and a record button. On click the three
 * texts are parsed together with the current UTC time and stored against the record's id, and the
 * status line below reports saved or invalid.
 */
using System;
using Hop.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Hop;

public sealed partial class MainWindow
{
    void AddCreatorMetrics(StackPanel editor, StudioRecord record)
    {
        editor.Children.Add(new TextBlock { Text = L10n.Get("StudioMetrics"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
        // Adds a numeric-keyboard box to the editor and returns it so the click handler reads its
        // text later; a null value leaves it empty, and invariant culture keeps digits free of
        // group separators.
        TextBox Number(string key, long? existing)
        {
            var field = new TextBox { Header = L10n.Get(key), Text = existing?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "", InputScope = new() { Names = { new(Microsoft.UI.Xaml.Input.InputScopeNameValue.Number) } }, MaxLength = 13 };
            editor.Children.Add(field); return field;
        }
        var views = Number("CreatorViews", record.Metrics?.Views);
        var likes = Number("CreatorLikes", record.Metrics?.Likes);
        var comments = Number("CreatorComments", record.Metrics?.Comments);
        var status = Body("");
        editor.Children.Add(ActionButton("StudioMetricsRecord", () =>
        {
            try
            {
                // Any exception from parsing or recording shows StudioInvalid and leaves the typed
                // values in place.
                var value = CreatorMetrics.Parse(views.Text, likes.Text, comments.Text, DateTimeOffset.UtcNow);
                App.CurrentApp.Studios.RecordMetrics(record.Id, value); status.Text = L10n.Get("StudioSaved");
            }
            catch (Exception) { status.Text = L10n.Get("StudioInvalid"); }
        }));
        editor.Children.Add(status);
    }
}
