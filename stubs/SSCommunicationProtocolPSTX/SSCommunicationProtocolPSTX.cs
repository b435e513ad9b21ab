// Stands in for 006's own src/SSCommunicationProtocolPSTX.cs while that file stays out of the build
// (it needs HostTargetLib and DataLink): the members that Parameter, ParameterCollection and
// SymbolCollection read for PSTX parameters and symbols. No PSTX protocol exists until then, so
// Instance is null. ObsaRia.csproj compiles this folder; drop the folder and that line when the
// real file joins.
using System.Collections.Generic;

namespace ObsaRia
{
    public class SSCommunicationProtocolPSTX
    {
        public static SSCommunicationProtocolPSTX Instance
        {
            get { return null; }
        }

        public List<ParameterSymbolGroup> ParameterSignalGroupsList { get; } = new List<ParameterSymbolGroup>();

        public ParamNSymbolEnumValueNamesCollection ParamNSymbolEnumValueNamesCollection { get; } = new ParamNSymbolEnumValueNamesCollection();
    }
}
