namespace rcuser
{
    /// <summary>
    /// The answers of the PermissionRequired window; the member name is the text sent back to the
    /// service in the result response.
    /// </summary>
    public enum UI_Result
    {
        GUI_PERMISSION_DENIED,
        GUI_PERMISSION_GRANTED,
        GUI_PERMISSION_TIMEOUT,
        GUI_PERMISSION_CANCEL
    }
}
