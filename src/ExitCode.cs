/// <summary>
/// The exit codes of the automation commands. Ok and Success both mean the command succeeded; every
/// other code names one way it failed.
/// </summary>
internal enum ExitCode
{
    Ok = 0,
    Success = 0,
    Conflicts = 1,
    Error = 2,
    InvalidArguments = 3,
    LicenseError = 4,
    NonAllowedModelSource = 5,
    FileNotAllowedExit = 6,
    CorruptedModel = 7,
    NotCorrupted = 8,
    SessionWriteError = 9,
    PackageElementNotFound = 10,
    ExportModelFailedExportException = 11,
    TransferException = 12,
    UnknownError = 13
}
