/*
 * Event data that carries a list of Package objects to handlers.
 */
using System;
using System.Collections.Generic;

namespace CymeVia
{
    internal class PackageEvnetArgs : EventArgs
    {
        internal List<Package> Packages { get; set; }
    }
}
