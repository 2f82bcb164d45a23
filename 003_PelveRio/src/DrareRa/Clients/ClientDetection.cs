namespace DrareRa.Clients;

/// <summary>Whether an assistant is on this PC, judged by the folder its config lives in.</summary>
public enum ClientDetection
{
    NotInstalled,
    Installed
}
