using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Serilog;

namespace Bridge.Agent;

/// <summary>
/// Dialog for entering a pairing code to connect to the bridge from any machine.
/// </summary>
public partial class PairingCodeDialog : Window
{
    private const int BridgePort = 19870; // BridgeServer.ListenPort
    /// <summary>
    /// One static client is shared by every dialog instance for the lifetime of the process.
    /// </summary>
    private static readonly HttpClient _http = new();

    public PairingCodeDialog()
    {
        InitializeComponent();
        CodeTextBox.Focus();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void Approve_Click(object sender, RoutedEventArgs e)
    {
        // For example, " ab12cd " becomes "AB12CD"; only the length is checked, so any characters
        // are accepted.
        var code = CodeTextBox.Text.Trim().ToUpperInvariant();

        if (string.IsNullOrEmpty(code))
        {
            ShowError("Please enter the pairing code.");
            return;
        }

        if (code.Length != 6)
        {
            ShowError("Code must be 6 characters.");
            return;
        }

        try
        {
            // Hides the previous error before a new attempt.
            ErrorText.Visibility = Visibility.Collapsed;

            // The anonymous type yields a body such as {"code":"AB12CD"}.
            var json = JsonSerializer.Serialize(new { code });
            var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            Log.Information("[PairingDialog] Approving code...");
            var response = await _http.PostAsync($"http://127.0.0.1:{BridgePort}/pair/approve", content);

            if (response.IsSuccessStatusCode)
            {
                Log.Information("[PairingDialog] Pairing approved successfully");
                MessageBox.Show(
                    "Pairing approved! The panel should now connect.",
                    "Success",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            else
            {
                // Try to parse error message from JSON body
                var body = await response.Content.ReadAsStringAsync();
                Log.Warning("[PairingDialog] Pairing failed: {Status} - {Body}", response.StatusCode, body);

                try
                {
                    using var doc = JsonDocument.Parse(body);
                    if (doc.RootElement.TryGetProperty("error", out var errorProp))
                    {
                        ShowError(errorProp.GetString() ?? "Unknown error");
                        return;
                    }
                }
                catch { }

                ShowError($"Failed: {response.StatusCode}");
            }
        }
        catch (HttpRequestException ex)
        {
            Log.Error(ex, "[PairingDialog] Connection error");
            ShowError("Cannot connect to bridge. Is it running?");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[PairingDialog] Unexpected error");
            ShowError("Error: " + ex.Message);
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
