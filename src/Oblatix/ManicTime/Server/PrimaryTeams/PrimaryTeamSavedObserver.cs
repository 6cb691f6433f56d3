using System.Reactive.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Teams;
using ObservableExtensions = System.ObservableExtensions;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Reschedules the primary team update one second after each team save.
/// </summary>
public class PrimaryTeamSavedObserver
{
    private readonly IObservable<TeamSaved> _teamSavedObservable;
    private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
    private IDisposable? _subscription;

    public PrimaryTeamSavedObserver(IObservable<TeamSaved> teamSavedObservable, PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler)
    {
        _teamSavedObservable = teamSavedObservable;
        _primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
    }

    public void Start()
    {
        // Repeated Start calls keep the existing subscription instead of leaking a second one.
        if (_subscription != null)
        {
            return;
        }

        _subscription = ObservableExtensions
            .Subscribe(_teamSavedObservable.ObserveOn(Schedulers.TaskPool), _ =>
            {
                _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(1));
            });
    }

    public void Stop()
    {
        _subscription?.Dispose();
        // Cleared so Start can subscribe again after Stop.
        _subscription = null;
    }
}
