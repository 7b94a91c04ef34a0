/*
 * Entry point that passes the DependencyFactory instance to the chassis's ServiceProgram.Main and
 * awaits its completion.
 */
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface
{
    public static class Program
    {
        public static async Task Main()
        {
            await ServiceProgram.Main(DependencyFactory.Instance);
        }
    }
}
