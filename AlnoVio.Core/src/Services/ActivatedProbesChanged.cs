/*
 * Declares an event signature with a sender and plain EventArgs for changes to activated probes.
 */
using System;

namespace AlnoVio.Core.Services
{
    public delegate void ActivatedProbesChanged(object sender, EventArgs args);    
}
