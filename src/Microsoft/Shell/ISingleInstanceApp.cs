/*
 * Contract for receiving an external argument list; the implementer returns a Boolean result.
 */
using System;
using System.Collections.Generic;

namespace Microsoft.Shell
{
    public interface ISingleInstanceApp
    {
        Boolean SignalExternalCommandLineArgs(IList<String> args);
    }
}
