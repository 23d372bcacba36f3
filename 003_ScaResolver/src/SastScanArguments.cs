/*
 * Carries the SAST server, credentials, project and result-path settings passed to scan executors.
 */
namespace ScaResolver;

public class SastScanArguments
{
    public string SastUserName { get; set; }

    public string SastPassword { get; init; }

    public string SastProjectId { get; init; }

    public string SastProjectName { get; init; }

    public string SastServer { get; init; }

    public string SastResultPath { get; init; }
}
