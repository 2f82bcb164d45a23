/*
 * Holds one progress step as a nullable key and title, set through the two-argument constructor or
 * assigned directly as public fields.
 */
namespace PelveRio.ModelDoctor.UI
{
    /// <summary>One named step of a progress sequence.</summary>
    public sealed class MdProgressStep
    {
        public string? Key;
        public string? Title;

        public MdProgressStep()
        {
        }

        public MdProgressStep(string key, string title)
        {
            Key = key;
            Title = title;
        }
    }
}
