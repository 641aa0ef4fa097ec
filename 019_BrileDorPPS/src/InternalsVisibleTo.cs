using System.Runtime.CompilerServices;

// The tests reach the PPS cell operations through the internal PalletPoolClientTool constructor.
[assembly: InternalsVisibleTo("BrileDor.Tests")]
