using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("LordaVel.Tests")]
