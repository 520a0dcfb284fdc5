/*
 * Turns gateway configurations into display rows. Each row shows the station specifier as its
 * title and protocol and port as its detail, and marks the config with ordinal 0 as the active
 * gateway. The collection rebuilds all of its rows from a GatewayConfigList and then raises one
 * Reset notification.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Handlers;

using Microsoft.Maui.Storage;
using Proxy.Mono.Host.PhSettings;


namespace BrideNor
{
    [Microsoft.Maui.Controls.Internals.PreserveAttribute(AllMembers = true)]
    public class GatewayConfigCellData
    {
        // ---------------------------------------------------------------
        public GatewayConfigCellData(GatewayConfig cfg)
        {
            this.Cfg = cfg;
            // Ordinal 0 alone marks the active gateway: that row's Text gets a "✔ " prefix and its
            // Detail ends with ", active gateway", as in "Protocol|Port, active gateway".
            bool b = (cfg.Ordinal == 0);
            this.Text = (b ? "✔ " : "") + this.Cfg.StationSpecifier;
            this.Detail = $"{this.Cfg.Protocol}|{this.Cfg.Port}" + (b ? ", active gateway" : "");
            return;
        }

        public string Text { get; private set; }
        public string Detail { get; private set; }
        public GatewayConfig Cfg { get; private set; }

    } // end class




    //-------------------------------------------------

    [Microsoft.Maui.Controls.Internals.PreserveAttribute(AllMembers = true)]

    public class GatewayConfigs : ObservableCollection<GatewayConfigCellData>
    {

        // ------------------------------------------
        public void Refresh(GatewayConfigList list)
        {
            // The check runs before anything is cleared, so a null list leaves the existing rows
            // untouched.
            if (list == null) { throw new ArgumentNullException(nameof(list)); }
            // Changing Items directly raises no per-item CollectionChanged events, so observers
            // see nothing until the Reset below.
            this.Items.Clear();
            foreach (var x in list)
            {
                this.Items.Add(new GatewayConfigCellData(x));
            } // end foreach
            // One Reset tells bound views to reload the whole collection after the rebuild.
            OnCollectionChanged(new System.Collections.Specialized
                                        .NotifyCollectionChangedEventArgs(System.Collections.Specialized
                                                                                  .NotifyCollectionChangedAction.Reset));
            return;
        } // end Refresh

    } // end class

} // end namespace
