/*
 * Loads the named-variable regions from the native calculation handler into NamedVars for a
 * window, and tells bound views to refresh. When the window closes, it destroys the native regions
 * object it created.
 */
using System;
using System.Collections.Generic;

namespace PrilaNex.net
{
    class NamedVariablesContext : WindowContext
    {
        public List<NamedVar> NamedVars { get; private set; }
        private NamedVarsRegions regions;

        public void Load()
        {
            IntPtr regionsPtr = CalculationHandler._getNamedVarsRegions();
            // With a null native pointer nothing is loaded, and NamedVars keeps its previous
            // value.
            if (regionsPtr == IntPtr.Zero)
                return;

            regions = new NamedVarsRegions(regionsPtr);
            regions.Load();
            NamedVars = regions.NamedVars;

            RaisePropertyChanged("NamedVars");
        }

        public override void OnClosed()
        {
            base.OnClosed();
            if (regions != null)
            {
                // The native object is released exactly once, and the reference is cleared so a
                // second OnClosed does nothing.
                regions._destroy();
                regions = null;
            }
        }
    }
}
