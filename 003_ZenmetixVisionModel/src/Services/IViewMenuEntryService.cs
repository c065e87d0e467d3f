/*
 * Holds the visualisation view entries shown in a menu and the selected one, raising
 * property-change notifications; entries can be closed singly, discarded or reset.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using Zenmetix.Vision.Model.Models;

namespace Zenmetix.Vision.Model.Services;

public interface IViewMenuEntryService : INotifyPropertyChanged
{
    Collection<VisualisationViewEntry> ViewMenuEntries { get; }

    VisualisationViewEntry SelectedViewEntry { get; set; }

    Task CloseViewEntry(VisualisationViewEntry viewMenuEntry);

    void DiscardViewEntries();

    Task ResetViewMenus();
}
