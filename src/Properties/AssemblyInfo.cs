[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("SpaceAI.Tests")]
