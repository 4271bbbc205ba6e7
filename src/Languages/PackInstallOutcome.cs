/*
 * Declares the states and outcomes of a language pack install and the interfaces it relies on:
 * whether the user is standard, how an elevated process is started and its exit awaited, whether
 * there is internet, whether updates go through an organisation server, and which pack tags are
 * installed.
 */
namespace FastOCR.Languages;

internal enum PackErrorKind { Other, NoInternet, BlockedByOrganisation, UpdateServerUnreachable, RestartRequired }

public enum PackState { Pending, Installing, Installed, Failed }

public enum PackInstallOutcome
{
    Success,
    Partial,
    Declined,
    NoAdminAvailable,
    NoInternet,
    BlockedByOrganisation,
    TimedOut,
    Cancelled,
    Failed,
}

internal interface IUserContext { bool IsStandardUser { get; } }
internal interface IElevatedLauncher { IElevatedRun Start(string fileName, string arguments); }
internal interface IElevatedRun { Task<int> Exited { get; } }

internal interface INetworkStatus { bool HasInternet { get; } }

internal interface IUpdatePolicy { bool UsesOrganisationUpdateServer { get; } }

internal interface IInstalledPacks
{
    IReadOnlyCollection<string> InstalledTags();
}
