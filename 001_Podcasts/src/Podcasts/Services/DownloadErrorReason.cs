namespace Podcasts.Services
{
    /// <summary>
    /// Values are fixed numbers. UnauthorizedAccess is 403 while a server's 403 is Forbidden
    /// (1012), so don't map one to the other.
    /// </summary>
    public enum DownloadErrorReason
    {
        CannotResume = 1008,
        DeviceNotFound = 1007,
        FileAlreadyExists = 1009,
        FileError = 1001,
        HttpDataError = 1004,
        InsufficientSpace = 1006,
        TooManyRedirects = 1005,
        UnhandledHttpCode = 1002,
        Unknown = 1000,
        Canceled = 1010,
        InternalManagementIssue=1011,
        UnauthorizedAccess = 403,  // lorsqu'on n'a pas autorisé l'utilisateur à accéder à son stockage (possible sur les nouvelles versions d'Android)
        Forbidden = 1012, // the server answered 403
    }
}
