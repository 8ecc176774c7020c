/*
 * Plain data shapes for an AI text-completion exchange: a request made of a prompt or a message
 * list plus optional tuning options and tagging metadata, a result carrying status, content and
 * token counts, and a structured assistant analysis with findings, metric comments, causes and
 * ranked actions. None of the classes holds logic; the only behaviour is the analysis constructor,
 * which creates its lists in advance.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace QcMain.Models
{
    // درخواست عمومی تکمیل متن AI
    public sealed class AiCompleteRequest
    {
        public string Prompt { get; set; }
        public string SystemPrompt { get; set; }
        /// <summary>
        /// No constructor creates this list, so it stays null until a caller assigns one.
        /// </summary>
        public List<AiChatMessage> Messages { get; set; }
        public AiCompleteOptions Options { get; set; }
        public AiCompleteMetadata Metadata { get; set; }
    }

    public sealed class AiChatMessage
    {
        public string Role { get; set; }
        public string Content { get; set; }
    }

    public sealed class AiCompleteOptions
    {
        /// <summary>
        /// Nullable, so an option left unset stays null instead of reading as zero.
        /// </summary>
        public double? Temperature { get; set; }
        public int? MaxTokens { get; set; }
        public string Language { get; set; }
        public string ResponseFormat { get; set; }
    }

    public sealed class AiCompleteMetadata
    {
        public string Feature { get; set; }
        public string LabCode { get; set; }
        public string Context { get; set; }
    }

    public sealed class AiCompleteResult
    {
        public bool Ok { get; set; }
        public bool Cancelled { get; set; }
        /// <summary>
        /// Stays 0 when no status was assigned, since it is a plain int.
        /// </summary>
        public int HttpStatus { get; set; }
        public string Message { get; set; }
        public string CompletionId { get; set; }
        public string GeneratedAtUtc { get; set; }
        public string Model { get; set; }
        public string Content { get; set; }
        /// <summary>
        /// A Newtonsoft token kept beside the Content string; it may be an object, an array or a
        /// single value.
        /// </summary>
        public JToken Json { get; set; }
        /// <summary>
        /// The three token counts are nullable, so a missing count reads as null rather than 0.
        /// </summary>
        public int? PromptTokens { get; set; }
        public int? CompletionTokens { get; set; }
        public int? TotalTokens { get; set; }
    }

    public sealed class VkAssistanteAnalysis
    {
        public string OverallStatus { get; set; }
        public string OverallStatusFa { get; set; }
        public string Headline { get; set; }
        public string Summary { get; set; }
        public List<VkAssistanteFinding> Findings { get; set; }
        public List<VkAssistanteMetricComment> MetricsCommentary { get; set; }
        public string WestgardCommentary { get; set; }
        public List<string> ProbableCauses { get; set; }
        public List<VkAssistanteAction> RecommendedActions { get; set; }
        public string PrintTitle { get; set; }
        public string PrintSubtitle { get; set; }
        public string PrintHtml { get; set; }
        public string PrintPlainText { get; set; }
        public string Disclaimer { get; set; }
        public string RawContent { get; set; }
        public string CompletionId { get; set; }
        public string Model { get; set; }

        /// <summary>
        /// Creates the four collections so a new analysis can be filled with Add calls without null
        /// checks; every string property still starts as null.
        /// </summary>
        public VkAssistanteAnalysis()
        {
            Findings = new List<VkAssistanteFinding>();
            MetricsCommentary = new List<VkAssistanteMetricComment>();
            ProbableCauses = new List<string>();
            RecommendedActions = new List<VkAssistanteAction>();
        }
    }

    public sealed class VkAssistanteFinding
    {
        public string Severity { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
    }

    public sealed class VkAssistanteMetricComment
    {
        public string Level { get; set; }
        public string Comment { get; set; }
    }

    public sealed class VkAssistanteAction
    {
        public int Priority { get; set; }
        public string Action { get; set; }
    }
}
