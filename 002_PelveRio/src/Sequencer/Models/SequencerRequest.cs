namespace PelveRio.Sequencer.Models
{
    /// <summary>What the Sequencer writes: ParamName gets Prefix + padded number + Suffix.</summary>
    public class SequencerRequest
    {
        public string ParamName { get; set; }
        public int StartNumber { get; set; } = 1;
        public int Increment { get; set; } = 1;
        public int Padding { get; set; }
        public string Prefix { get; set; } = "";
        public string Suffix { get; set; } = "";
    }
}
