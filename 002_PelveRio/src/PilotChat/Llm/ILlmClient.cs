using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelveRio.PilotChat.Llm
{
    /// <summary>
    /// One backend (Anthropic, OpenAI-compatible, Gemini) behind the provider-neutral request and
    /// response shapes of LlmContracts.
    /// </summary>
    internal interface ILlmClient
    {
        string ProviderId { get; }
        string ModelId { get; }

        Task<LlmResponse> GenerateAsync(LlmRequest request, CancellationToken ct);

        Task<LlmResponse> GenerateStreamingAsync(LlmRequest request, IProgress<LlmStreamEvent> onChunk, CancellationToken ct);
    }

    internal enum LlmRole
    {
        User,
        Assistant,
        Tool,
    }

    internal enum LlmAttachmentKind
    {
        Image,
        Pdf,
        Text,
    }

    internal enum LlmStreamEventKind
    {
        TextDelta,
        ThinkingDelta,
        FunctionCallReady,
    }
}
