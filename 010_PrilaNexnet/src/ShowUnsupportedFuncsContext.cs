/*
 * Asks CalculationHandler for the formulas that use unsupported functions and exposes them as
 * FormulaConstants for binding. The native region list is released when the window closes.
 */
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;

namespace PrilaNex.net
{
    internal class ShowUnsupportedFuncsContext : WindowContext
    {
        FormulaRegions regions;

        public void Load()
        {
            IntPtr data = CalculationHandler._getFormulasWithUnsupportedFuncs();
            // A zero pointer means nothing was returned, and FormulaConstants then stays null.
            if (data == IntPtr.Zero) return;
            regions = new FormulaRegions(data);
            regions.Load(true, true, false);

            FormulaConstants = regions.Formulas;
            RaisePropertyChanged("FormulaConstants");
        }

        public override void OnClosed()
        {
            base.OnClosed();
            if (regions != null)
            {
                regions._destroy();
                regions = null;
            }            
        }

        public List<CellRegion> FormulaConstants { get; private set; }
    }
}
