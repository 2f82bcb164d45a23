namespace PelveRio.Commands.Families;

public enum CoordinateReferenceMode { SurveyPoint, ProjectBasePoint }
