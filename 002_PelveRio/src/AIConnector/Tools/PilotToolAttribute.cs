using System;

namespace PelveRio.AIConnector.Tools
{
    /// <summary>
    /// Marks a static method as a tool the assistant can call. The name is
    /// the tool id; the description tells the model when to use it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public sealed class PilotToolAttribute : Attribute
    {
        public string Name { get; }

        public string Description { get; }

        public string Summary { get; set; }

        /// <summary>
        /// Defaults to true, so a tool that changes the model must set this to false explicitly.
        /// </summary>
        public bool ReadOnly { get; set; } = true;

        public string Category { get; set; } = "General";

        /// <summary>
        /// Blank or whitespace-only name or description throws at attribute construction; both are
        /// stored trimmed, so surrounding spaces never reach the tool id.
        /// </summary>
        public PilotToolAttribute(string name, string description)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Tool name cannot be empty.", nameof(name));
            if (string.IsNullOrWhiteSpace(description))
                throw new ArgumentException("Tool description cannot be empty.", nameof(description));

            Name = name.Trim();
            Description = description.Trim();
        }
    }
}
