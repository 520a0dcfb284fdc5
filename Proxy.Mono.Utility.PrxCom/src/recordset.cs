/*
 * Holds an ordered, growable list of Record objects, using List<Record> behaviour unchanged.
 */
using System.Collections.Generic;

namespace Proxy.Mono.Utility.PrxCom
{
    public class RecordSet : List<Record>
    {
        public RecordSet()
            : base()
        {
        }
    }
}
