namespace DrareRa.Mcp
{
    /// <summary>Where outgoing JSON-RPC frames go. Called from the handler and the poll loop at once.</summary>
    public interface IFrameSink
    {
        void Send(string frame);
    }
}
