// Stand-in for the Eto.Drawing namespace of Eto's API, written for this project; it is not their code.
using System;
using System.Collections.Generic;

namespace Eto.Drawing
{
    public partial struct Padding
    {
        public static implicit operator Padding(int all) => throw new NotImplementedException();
    }
}
