/*
 * Builds the diagnostics card from a title, a disclosure note, a status label, and a row holding
 * the export button and a progress ring. The button, ring and label are kept in fields so that
 * later status changes can update them in place.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Relay.Settings;

public partial class MainWindow
{

    UIElement DiagnosticSupportCard()
    {
        var title = Label(L10n.T("about.diag.section"), 16, false);
        title.FontWeight = FontWeights.Medium;
        diagnosticExportButton = Button(L10n.T("diag.export.action"), ExportDiagnosticLogsAsync);
        ToolTipService.SetToolTip(diagnosticExportButton, L10n.Platformize(L10n.T("diag.export.help")));
        diagnosticExportProgress = new ProgressRing { Width = 16, Height = 16 };
        diagnosticExportLabel = Label(diagnosticExportStatus, 12, true);
        var action = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { diagnosticExportButton, diagnosticExportProgress } };
        var group = Stack(title, Label(L10n.T("win.settings.diag.disclosure"), 12.5, true), diagnosticExportLabel, action);
        group.Spacing = 12;
        // Runs after all three fields are assigned, so the new controls start out matching the
        // current export state.
        UpdateDiagnosticExportControls();
        return Card(group);
    }
}
