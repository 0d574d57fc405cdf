using System;

namespace MeltaRo
{
    public class PurchasesUpdatedEventArgs : EventArgs
    {
        public bool IsBought { get; set; }
    }
}
