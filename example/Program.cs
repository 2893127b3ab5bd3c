using System;

namespace Example
{
    /// <summary>Does the host's part: loads the InstantSKP plug-in into the Rhino stand-in and runs its window.</summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Rhino.Host.Run(typeof(InstantSKP.InstantSKPPlugin).Assembly);
        }
    }
}
