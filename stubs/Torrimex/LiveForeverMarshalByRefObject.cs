// Replacement for LiveForeverMarshalByRefObject from the maker's Torrimex.RemotingCommon library.
using System;

namespace Torrimex.RemotingCommon
{
    /// <summary>
    /// A remoted object whose lease never runs out, so a client can hold it for as long as the
    /// program runs.
    /// </summary>
    public class LiveForeverMarshalByRefObject : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
