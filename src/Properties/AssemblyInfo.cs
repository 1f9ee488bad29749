using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("UVPaint.Tests")]
