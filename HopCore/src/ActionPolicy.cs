namespace Hop.Core;

/// <summary>
/// Which AI page actions wait for the person under "Ask before sensitive actions": uploading,
/// publishing and deleting, as the setting promises (AiApproveDetail).
/// </summary>
public static class ActionPolicy
{
    // Matched inside the control's name, in English and in Chinese, simplified and traditional.
    private static readonly string[] Sensitive = ["upload", "publish", "delete", "remove", "上传", "上傳", "发布", "發布", "發佈", "删除", "刪除"];

    /// <summary>
    /// Never with the setting off. With it on: a file upload, a submit with no name to judge it by,
    /// or an action whose name speaks of uploading, publishing or deleting.
    /// </summary>
    public static bool RequiresConfirmation(bool askBeforeSensitiveActions, string actionName, bool fileUpload, bool unnamedSubmit) =>
        askBeforeSensitiveActions && (fileUpload || unnamedSubmit || Sensitive.Any(word => actionName.Contains(word, StringComparison.OrdinalIgnoreCase)));
}
