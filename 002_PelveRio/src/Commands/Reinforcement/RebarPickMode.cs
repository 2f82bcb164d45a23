namespace PelveRio.Commands.Reinforcement
{
    public enum RebarPickMode { None, Reference, Moving }
}
