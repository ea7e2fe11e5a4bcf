/*
 * Stand-in for Aspose.Email's licence class. The stand-in has no licence to accept, so it refuses
 * whatever it is given by throwing; the program logs that and goes on.
 */
using System;
using System.IO;

namespace Aspose.Email
{
    public class License
    {
        public void SetLicense(Stream stream)
        {
            throw new InvalidOperationException("The Aspose.Email stand-in accepts no licence.");
        }
    }
}
