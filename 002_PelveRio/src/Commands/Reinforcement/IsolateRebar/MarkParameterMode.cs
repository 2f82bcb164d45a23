namespace PelveRio.Commands.Reinforcement.IsolateRebar
{
    public enum MarkParameterMode { Mark, RnRebarMark, Sofistik }
}
