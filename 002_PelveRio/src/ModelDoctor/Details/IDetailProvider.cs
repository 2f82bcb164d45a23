namespace PelveRio.ModelDoctor.Details
{
    /// <summary>
    /// Builds the detail table for the check whose id equals CheckId.
    /// </summary>
    public interface IDetailProvider
    {
        string CheckId { get; }
        DetailTable Build(DetailContext ctx);
    }
}
