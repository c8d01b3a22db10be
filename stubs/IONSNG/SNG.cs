// Stand-in for IONSNG, the maker's serial-number component (a COM library in the original),
// which decodes a product key and cannot be had here. It is the product's licence check and
// it refuses every product key: it licenses no node.
using System;

namespace IONSNG
{
    public class SNG
    {
        public void GetOptions(string productKey, ref string tokenType, ref int nodes, ref int serverinfo)
        {
            tokenType = null;
            nodes = 0;
            serverinfo = 0;
        }
    }

    public class SerialNumberInvalidException : Exception
    {
    }
}
