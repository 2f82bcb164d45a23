using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("PelveRio.Tests")]
