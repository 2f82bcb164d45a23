/*
 * Plain data holder with settable properties and a public parameterless constructor; Enabled
 * starts true, Hits at zero, other properties at type defaults.
 */
using System;

namespace PelveRio.PilotChat.Config
{
    internal sealed class LearnedRecipe
    {
        public string Id { get; set; }
        public string Intent { get; set; }
        public string Tool { get; set; }
        public string Code { get; set; }
        public string Avoided { get; set; }
        public DateTime CreatedUtc { get; set; }
        public bool Enabled { get; set; } = true;
        public int Hits { get; set; }

        public LearnedRecipe() { }
    }
}
