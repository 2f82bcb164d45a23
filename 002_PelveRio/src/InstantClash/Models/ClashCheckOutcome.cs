/*
 * Possible results of a single clash check, including not yet run.
 */
namespace PelveRio.InstantClash.Models
{
    public enum ClashCheckOutcome { NotRun, Clear, Clash, WithinTolerance }
}
