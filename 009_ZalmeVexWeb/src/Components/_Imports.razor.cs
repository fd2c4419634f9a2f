/*
 * Declares a class whose only member is an empty Execute method.
 */
#pragma warning disable CS1591 // razor-compiled output: no XML docs
using Microsoft.AspNetCore.Components;

namespace ZalmeVex.Web.Components {
    public class _Imports {
            protected void Execute() {
    }

    }
}
