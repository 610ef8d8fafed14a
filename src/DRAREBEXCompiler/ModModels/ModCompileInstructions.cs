/*
 * Settings for one compile: source paths, assembly references, output file, main class, and
 * whether to reject shady code.
 */
namespace ModModels
{
    public class ModCompileInstructions
    {
        public string OutputFileName { get; set; }
        public string MainClass { get; set; }
        public string[] Paths { get; set; }
        public string[] AssemblyReferenceLocations { get; set; }
        public bool RejectShadyCode { get; set; }
    }
}
