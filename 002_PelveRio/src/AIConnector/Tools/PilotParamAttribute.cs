using System;

namespace PelveRio.AIConnector.Tools
{
    /// <summary>
    /// Describes one parameter of a tool method for the assistant.
    /// Parameters are required unless marked otherwise.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    public sealed class PilotParamAttribute : Attribute
    {
        public string Description { get; }

        /// <summary>
        /// Defaults to true; optional parameters must opt out explicitly.
        /// </summary>
        public bool Required { get; set; } = true;

        /// <summary>
        /// A blank description throws when the attribute is constructed; the stored text is
        /// trimmed.
        /// </summary>
        public PilotParamAttribute(string description)
        {
            if (string.IsNullOrWhiteSpace(description))
                throw new ArgumentException("Parameter description cannot be empty.", nameof(description));

            Description = description.Trim();
        }
    }
}
