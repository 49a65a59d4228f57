/*
 * Sends a user problem report as multipart form data. ReportRequest carries the user-entered
 * fields. SubmitAsync fills in the OS, assembly version, system info and encoded user name,
 * serializes the request as JSON, optionally attaches a log zip, and posts it. On an error status
 * or exception it shows a message box and returns false.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace Belmetra.Client.Operations;

public class ReportRequest : ClientOperation
{
    public string? name { get; set; }
    public string? email { get; set; }
    public string? category { get; set; }
    public string? description { get; set; }
    public string? version { get; set; }
    public string? os { get; set; }
    public string? info { get; set; }
    public string? user { get; set; }
    public bool extended { get; set; }
    public bool submitLogfiles { get; set; }
}

internal class Report
{
    public ReportRequest ReportRequest { get; }

    public Report(ReportRequest reportRequest)
    {
        this.ReportRequest = reportRequest;
    }

    internal async Task<bool> SubmitAsync(IProgress<int> progress)
    {
        using var httpClient = new HttpClient();
        try
        {
            ReportRequest.os = Environment.OSVersion.VersionString;
            ReportRequest.version = GetType().Assembly.GetName().Version.ToString();
            ReportRequest.info = App.GetSystemInfo();
            // The user name is Base64 of its UTF-8 bytes, so ab becomes YWI=. If USERNAME is
            // unset, GetBytes throws and the catch below reports the failure.
            ReportRequest.user = Convert.ToBase64String(Encoding.UTF8.GetBytes(Environment.GetEnvironmentVariable("USERNAME")));
                
            var json = JsonSerializer.Serialize(ReportRequest);
            var formData = new MultipartFormDataContent();
            var jsonBytes = Encoding.UTF8.GetBytes(json);
            formData.Add(new ByteArrayContent(jsonBytes), "json", "json");
            if (ReportRequest.submitLogfiles)
            {
                // extended decides whether service stacks are put into the zip.
                var zipBytes = App.LogModel.ToZip(ReportRequest.extended);
                formData.Add(new ByteArrayContent(zipBytes), "file", "log.zip");
            }

            // Progress reaches 50 once the form is built, before the upload starts; finally
            // reports 100 after success and failure alike.
            progress.Report(50);
                
            var url = Constants.REPORT_URL;
            var response = await httpClient.PostAsync(url, formData);
            if (response.IsSuccessStatusCode)
            {
                return true;
            }
            // A non-success status shows the status code and then falls through to return false.
            MessageBox.Show($"Failed to submit report. Status code: {response.StatusCode}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            Logger.Error("An error occurred while submitting report", ex);
            MessageBox.Show("An error occurred while submitting report. Please try again later.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            progress.Report(100);
        }
        return false;
    }
}
