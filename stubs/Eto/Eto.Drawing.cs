// Stand-in for the Eto.Drawing namespace of Eto's API, written for this project; it is not their code.
namespace Eto.Drawing
{
    /// <summary>Space around a panel's content; nothing is laid out here, so it is only kept.</summary>
    public partial struct Padding
    {
        readonly int _all;
        Padding(int all) { _all = all; }
        public static implicit operator Padding(int all) => new Padding(all);
    }
}
