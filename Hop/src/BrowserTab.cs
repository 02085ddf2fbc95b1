using System.Text.Json.Nodes;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
namespace Hop;
/// <summary>
/// Id is 32 hex digits with no hyphens. WebView, CloseButton, Chrome and TitleBlock must be set in
/// the initializer. DownloadFolder starts at the Downloads folder under the user profile.
/// </summary>
public sealed class BrowserTab { public string Id{get;}=Guid.NewGuid().ToString("N"); public required WebView2 WebView{get;init;} public required Button CloseButton{get;init;} public required Grid Chrome{get;init;} public required TextBlock TitleBlock{get;init;} public string Title{get;set;}="";public string Url{get;set;}=""; public bool IsLoading{get;set;} public string? Owner{get;init;} public string? OwnerName{get;init;} public int? ContextId{get;set;} public long RefBase{get;set;} public string DownloadFolder{get;set;}=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads"); public bool Failed{get;set;} public bool TranslationOffered{get;set;} public bool Translated{get;set;} public bool Translating{get;set;} public bool? NextDialog{get;set;} public string Language{get;set;}=""; public string SourceName{get;set;}=""; public string TargetName{get;set;}=""; public string? PermissionKind{get;set;} public bool AllowPermission{get;set;} public string NativeStatus{get;set;}="";
    /// <summary>
    /// Set while upload_file waits for the intercepted file chooser.
    /// </summary>
    public TaskCompletionSource<int>? UploadSelection{get;set;}
    // Page.fileChooserOpened: hands the chooser's input to the waiting upload. An event without
    // a backendNodeId completes nothing, and the upload times out.
    public void OnFileChooserOpened(CoreWebView2 sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        if (JsonNode.Parse(e.ParameterObjectAsJson)?["backendNodeId"] is { } id) UploadSelection?.TrySetResult((int)id);
    }
}
