[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("PelveRio.Tests")]
