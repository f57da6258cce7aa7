using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalteVan.Core.Controllers;

namespace GalteVan.Core.TradeCopier;

/// <summary>
/// The copiers the Trade copier menu runs, by configuration id, and what the menu does with a
/// running one: flatten its followers and write its status to the log. The menu's handlers call
/// these; pause / resume and sync go to the engine itself, import and export to the
/// configuration manager.
/// </summary>
public class TradeCopierRunner
{
    private readonly Dictionary<Guid, TradeCopierEngine> _running = new Dictionary<Guid, TradeCopierEngine>();

    /// <summary>
    /// The running copier of the configuration; null when it is not running.
    /// </summary>
    public TradeCopierEngine GetRunning(Guid configurationId)
    {
        return _running.TryGetValue(configurationId, out var engine) ? engine : null;
    }

    /// <summary>
    /// Stops the configuration's copier when it runs; otherwise validates the configuration and
    /// starts a copier for it (its accounts must be connected). Failures go to the log.
    /// </summary>
    public void Toggle(TradeCopierConfiguration config)
    {
        if (_running.Remove(config.Id, out var running))
        {
            running.Dispose();
            return;
        }

        var (isValid, error) = TradeCopierConfigurationManager.Instance.ValidateConfiguration(config);
        if (!isValid)
        {
            LogController.Print($"Trade copier {config.Name} not started: {error}");
            return;
        }

        var engine = new TradeCopierEngine(config);
        try
        {
            if (!engine.Initialize())
            {
                engine.Dispose();
                return;
            }

            engine.Start();
            _running[config.Id] = engine;
        }
        catch (Exception exc)
        {
            engine.Dispose();
            LogController.Print($"Trade copier {config.Name} could not start: {exc.Message}");
        }
    }

    /// <summary>
    /// Flattens every instrument of every follower of the copier.
    /// </summary>
    public static async Task FlattenFollowersAsync(TradeCopierEngine engine)
    {
        foreach (var follower in engine.GetFollowerStates())
            await engine.FlattenFollowerPositionsAsync(follower.AccountName);
    }

    /// <summary>
    /// One log line for the master account and one for each follower: connection, pause,
    /// positions, working orders, profit and the last error.
    /// </summary>
    public static void LogFollowerStatus(TradeCopierConfiguration config, TradeCopierEngine engine)
    {
        var states = new[] { engine.MasterState }.Concat(engine.GetFollowerStates()).Where(state => state != null);
        foreach (var state in states)
        {
            var role = ReferenceEquals(state, engine.MasterState) ? "master" : "follower";
            LogController.Print($"Trade copier {config.Name} {role} {state.AccountName}: " +
                                $"{(state.IsConnected ? "connected" : "disconnected")}{(state.IsPaused ? ", paused" : string.Empty)}, " +
                                $"long {state.LongPositionCount}, short {state.ShortPositionCount}, working orders {state.WorkingOrderCount}, " +
                                $"PnL {state.TotalPnL:0.##}{(string.IsNullOrWhiteSpace(state.LastError) ? string.Empty : ", " + state.LastError)}");
        }
    }
}
