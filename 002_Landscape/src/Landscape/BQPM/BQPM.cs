/*
 * Exposes one shared static manager instance built from a fixed module number.
 */
using ZENBERA;

namespace Landscape.BQPM
{
    public class BQPM
    {
        private const int ModuleNo = 30100;
        public static BQPMManage Instance { get; } = new BQPMManage(ModuleNo);
    }
}
