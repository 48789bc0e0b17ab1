namespace CalbeTor.Domain
{
    /// <summary>
    /// Members take their values from ReturnCodes, so an int result from the service casts straight
    /// onto a member.
    /// </summary>
    public enum ApiErrors
    {
        Success = ReturnCodes.SUCCESS,
        SaveSettingFailed = ReturnCodes.SETTINGS_INVALID_PATH,
    }
}
