namespace PelveRio.AIConnector.Protocol
{
    /// <summary>Standard JSON-RPC 2.0 error codes the router answers with.</summary>
    internal static class JsonRpcErrorCodes
    {
        public const int ParseError = -32700;
        public const int InvalidRequest = -32600;
        public const int MethodNotFound = -32601;
        public const int InvalidParams = -32602;
        public const int InternalError = -32603;
    }
}
