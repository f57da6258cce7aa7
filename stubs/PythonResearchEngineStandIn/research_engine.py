#!/usr/bin/env python3
"""Stand-in for GalteVan's Python research engine (the outside program did not ship).

This is not the real engine. It answers the commands that PythonResearchEngineBridge sends,
computing every answer from its input: the strategies and presets it holds, the bars it is given,
and the session state it keeps in the workspace folder it is pointed at.

    python3 research_engine.py <command> [--option value ...]

Commands: status, repair, list-strategies, list-presets,
          prescan --config FILE [--output FILE],
          agent-job --workspace DIR [--output FILE],
          session-start --workspace DIR --goal TEXT [--metadata JSON] [--output FILE],
          session-step --workspace DIR --message TEXT [--stage S] [--config FILE] [--report FILE] [--output FILE],
          session-summary --workspace DIR [--output FILE]

Each command prints one JSON object on stdout and, with --output, writes it to that file too.
A failed command prints {"success": false, "error": "..."} and exits with code 1.

Bars come from a prescan config: inline "bars" ([{time, open, high, low, close, volume}]) or a
"barsPath" (relative to the config's folder, ~ for the home folder) to a Research Lab dataset export,
CSV (timestamp,open,high,low,close,volume,...) or JSON (a dataset with "Rows"), or to a folder, whose
newest CSV export is taken. configs/prescan_default.json, the config the program uses when it names
none, takes the newest export in the Research Lab's Exports folder.
"""

import argparse
import csv
import json
import math
import os
import sys
import uuid
from datetime import datetime, timezone

ENGINE_NAME = "GalteVan research engine stand-in"
ENGINE_VERSION = "1.0"

STRATEGIES = {
    "sma_cross": {
        "description": "Long when the fast simple moving average of closes crosses above the slow one; "
                       "out (or short, with allow_short) when it crosses back below. Optional percent stop.",
        "parameters": {"fast": 5, "slow": 20, "allow_short": False, "stop_pct": 0.0},
    },
    "breakout": {
        "description": "Long when the close breaks above the highest high of the previous lookback bars; "
                       "stop at stop_atr x ATR below the entry, signal exit when the close falls below the "
                       "lowest low of the previous exit_lookback bars.",
        "parameters": {"lookback": 20, "exit_lookback": 10, "atr_period": 14, "stop_atr": 2.0},
    },
}

PRESETS = {
    "sma_cross_fast": {"strategy": "sma_cross", "parameters": {"fast": 5, "slow": 20}},
    "sma_cross_slow": {"strategy": "sma_cross", "parameters": {"fast": 10, "slow": 50}},
    "sma_cross_long_short": {"strategy": "sma_cross", "parameters": {"fast": 5, "slow": 20, "allow_short": True}},
    "breakout_20": {"strategy": "breakout", "parameters": {"lookback": 20, "exit_lookback": 10, "stop_atr": 2.0}},
    "breakout_55": {"strategy": "breakout", "parameters": {"lookback": 55, "exit_lookback": 20, "stop_atr": 3.0}},
}

DEFAULT_THRESHOLDS = {"minTrades": 10, "minProfitFactor": 1.2, "maxDrawdownPct": 25.0}
DEFAULT_COSTS = {"commissionPerSide": 0.0, "slippagePerSidePct": 0.01}


class EngineError(Exception):
    pass


# ----------------------------------------------------------------------------- bars

def parse_time(value):
    text = str(value).strip()
    if text.endswith("Z"):
        text = text[:-1] + "+00:00"
    if "." in text:
        head, tail = text.split(".", 1)
        digits = "".join(ch for ch in tail if ch.isdigit())
        rest = tail[len(digits):]
        text = head + "." + digits[:6].ljust(6, "0") + rest
    moment = datetime.fromisoformat(text)
    if moment.tzinfo is None:
        moment = moment.replace(tzinfo=timezone.utc)
    return moment


def pick(row, *names):
    for name in names:
        for key in (name, name.lower(), name.capitalize()):
            if key in row and row[key] not in (None, ""):
                return row[key]
    return None


def to_bar(row):
    time_value = pick(row, "time", "timestamp", "t")
    values = [pick(row, name) for name in ("open", "high", "low", "close")]
    if time_value is None or any(value is None for value in values):
        raise EngineError("A bar needs time, open, high, low and close: %s" % json.dumps(row)[:200])
    volume = pick(row, "volume")
    return {
        "time": parse_time(time_value),
        "open": float(values[0]),
        "high": float(values[1]),
        "low": float(values[2]),
        "close": float(values[3]),
        "volume": float(volume) if volume is not None else 0.0,
    }


def load_bars(config, base_dir):
    """Returns (bars, facts) where facts holds symbol/timeframe/dataset found beside the bars."""
    facts = {}
    rows = config.get("bars")
    bars_path = config.get("barsPath")
    if rows is None and bars_path:
        path = os.path.join(base_dir, os.path.expanduser(bars_path))
        if os.path.isdir(path):
            exports = [os.path.join(path, name) for name in os.listdir(path) if name.lower().endswith(".csv")]
            if not exports:
                raise EngineError("No dataset export (.csv) in %s" % path)
            path = max(exports, key=os.path.getmtime)
        if not os.path.isfile(path):
            raise EngineError("Bars file was not found: %s" % path)
        if path.lower().endswith(".csv"):
            with open(path, newline="", encoding="utf-8-sig") as handle:
                rows = list(csv.DictReader(handle))
            if rows:
                facts["symbol"] = rows[0].get("symbol") or ""
                facts["timeframe"] = rows[0].get("timeframe") or ""
        else:
            with open(path, encoding="utf-8-sig") as handle:
                data = json.load(handle)
            if isinstance(data, dict):
                facts["symbol"] = data.get("Symbol") or ""
                facts["timeframe"] = data.get("Timeframe") or ""
                facts["datasetId"] = data.get("Id") or ""
                facts["datasetName"] = data.get("Name") or ""
                rows = data.get("Rows") or data.get("bars") or []
            else:
                rows = data
    if not rows:
        raise EngineError("The prescan config gives no bars (set \"bars\" or \"barsPath\").")
    bars = sorted((to_bar(row) for row in rows), key=lambda bar: bar["time"])
    return bars, facts


# ----------------------------------------------------------------------------- indicators

def sma(values, period, index):
    if period <= 0 or index + 1 < period:
        return None
    window = values[index + 1 - period:index + 1]
    return sum(window) / period


def true_ranges(bars):
    result = []
    for index, bar in enumerate(bars):
        if index == 0:
            result.append(bar["high"] - bar["low"])
        else:
            previous = bars[index - 1]["close"]
            result.append(max(bar["high"] - bar["low"], abs(bar["high"] - previous), abs(bar["low"] - previous)))
    return result


# ----------------------------------------------------------------------------- strategies

def resolve_strategy(config):
    preset_name = config.get("preset")
    parameters = {}
    strategy = config.get("strategy")
    if preset_name:
        preset = PRESETS.get(preset_name)
        if preset is None:
            raise EngineError("Unknown preset: %s (known: %s)" % (preset_name, ", ".join(sorted(PRESETS))))
        strategy = strategy or preset["strategy"]
        parameters.update(preset["parameters"])
    if not strategy:
        raise EngineError("The prescan config names no strategy or preset.")
    if strategy not in STRATEGIES:
        raise EngineError("Unknown strategy: %s (known: %s)" % (strategy, ", ".join(sorted(STRATEGIES))))
    merged = dict(STRATEGIES[strategy]["parameters"])
    merged.update(parameters)
    merged.update(config.get("parameters") or {})
    unknown = sorted(set(merged) - set(STRATEGIES[strategy]["parameters"]))
    if unknown:
        raise EngineError("Unknown parameters for %s: %s" % (strategy, ", ".join(unknown)))
    return strategy, preset_name or "", merged


def signals_sma_cross(bars, p):
    """Yields (index, action) where action is 'long', 'short' or 'flat' at that bar's close."""
    fast, slow = int(p["fast"]), int(p["slow"])
    if fast <= 0 or slow <= 0 or fast >= slow:
        raise EngineError("sma_cross needs 0 < fast < slow (got fast=%s, slow=%s)." % (fast, slow))
    closes = [bar["close"] for bar in bars]
    previous_diff = None
    for index in range(len(bars)):
        fast_value, slow_value = sma(closes, fast, index), sma(closes, slow, index)
        if fast_value is None or slow_value is None:
            continue
        diff = fast_value - slow_value
        if previous_diff is not None:
            if previous_diff <= 0 < diff:
                yield index, "long"
            elif previous_diff >= 0 > diff:
                yield index, "short" if p.get("allow_short") else "flat"
        previous_diff = diff


def run_strategy(strategy, p, bars, costs):
    cost_per_side = float(costs.get("slippagePerSidePct", 0.0)) / 100.0
    commission_per_side = float(costs.get("commissionPerSide", 0.0))
    trades = []
    position = None  # dict(side, entry, index, stop)

    def close_position(index, price, reason):
        side = position["side"]
        gross = side * (price - position["entry"]) / position["entry"]
        net = gross - 2 * cost_per_side
        risk = position.get("risk")
        trades.append({
            "side": "long" if side > 0 else "short",
            "entryTime": bars[position["index"]]["time"].isoformat(),
            "exitTime": bars[index]["time"].isoformat(),
            "entryIndex": position["index"],
            "exitIndex": index,
            "entryPrice": position["entry"],
            "exitPrice": price,
            "returnPct": net * 100.0,
            "exitReason": reason,
            "rMultiple": (net / risk) if risk else None,
        })

    if strategy == "sma_cross":
        stop_pct = float(p.get("stop_pct") or 0.0) / 100.0
        actions = dict(signals_sma_cross(bars, p))
        for index, bar in enumerate(bars):
            if position and position.get("stop"):
                stop = position["stop"]
                hit = bar["low"] <= stop if position["side"] > 0 else bar["high"] >= stop
                if hit and index > position["index"]:
                    fill = min(stop, bar["open"]) if position["side"] > 0 else max(stop, bar["open"])
                    close_position(index, fill, "stop")
                    position = None
            action = actions.get(index)
            if action is None:
                continue
            wanted = {"long": 1, "short": -1, "flat": 0}[action]
            if position and position["side"] != wanted:
                close_position(index, bar["close"], "signal")
                position = None
            if wanted != 0 and position is None:
                entry = bar["close"]
                position = {"side": wanted, "entry": entry, "index": index,
                            "stop": entry * (1 - wanted * stop_pct) if stop_pct > 0 else None,
                            "risk": stop_pct if stop_pct > 0 else None}
    elif strategy == "breakout":
        lookback, exit_lookback = int(p["lookback"]), int(p["exit_lookback"])
        atr_period, stop_atr = int(p["atr_period"]), float(p["stop_atr"])
        if lookback <= 0 or exit_lookback <= 0 or atr_period <= 0 or stop_atr <= 0:
            raise EngineError("breakout needs positive lookback, exit_lookback, atr_period and stop_atr.")
        ranges = true_ranges(bars)
        for index, bar in enumerate(bars):
            if position:
                if bar["low"] <= position["stop"] and index > position["index"]:
                    close_position(index, min(position["stop"], bar["open"]), "stop")
                    position = None
                    continue
                if index >= exit_lookback:
                    floor = min(b["low"] for b in bars[index - exit_lookback:index])
                    if bar["close"] < floor:
                        close_position(index, bar["close"], "signal")
                        position = None
                continue
            if index < max(lookback, atr_period):
                continue
            ceiling = max(b["high"] for b in bars[index - lookback:index])
            if bar["close"] > ceiling:
                atr = sum(ranges[index + 1 - atr_period:index + 1]) / atr_period
                entry = bar["close"]
                stop = entry - stop_atr * atr
                if stop < entry:
                    position = {"side": 1, "entry": entry, "index": index, "stop": stop,
                                "risk": (entry - stop) / entry}
    if position:
        close_position(len(bars) - 1, bars[-1]["close"], "end")
    return trades, commission_per_side


# ----------------------------------------------------------------------------- metrics

def equity_curve(bars, trades, capital, commission_per_side):
    """Marks equity to each bar's close: compounding trade by trade, flat between trades."""
    curve = [capital] * len(bars)
    equity = capital
    position = 0
    for trade in sorted(trades, key=lambda item: item["entryIndex"]):
        for index in range(position, trade["entryIndex"]):
            curve[index] = equity
        side = 1 if trade["side"] == "long" else -1
        entry = trade["entryPrice"]
        start_equity = equity - commission_per_side
        for index in range(trade["entryIndex"], trade["exitIndex"]):
            curve[index] = start_equity * (1 + side * (bars[index]["close"] - entry) / entry)
        equity = start_equity * (1 + trade["returnPct"] / 100.0) - commission_per_side
        curve[trade["exitIndex"]] = equity
        position = trade["exitIndex"] + 1
    for index in range(position, len(bars)):
        curve[index] = equity
    return curve, equity


def compute_metrics(bars, trades, capital, commission_per_side):
    curve, final_equity = equity_curve(bars, trades, capital, commission_per_side)
    peak, max_drawdown = curve[0], 0.0
    for value in curve:
        peak = max(peak, value)
        if peak > 0:
            max_drawdown = max(max_drawdown, (peak - value) / peak)
    bar_returns = [(curve[i] - curve[i - 1]) / curve[i - 1] for i in range(1, len(curve)) if curve[i - 1] > 0]
    spacings = sorted((bars[i]["time"] - bars[i - 1]["time"]).total_seconds() for i in range(1, len(bars)))
    bar_seconds = spacings[len(spacings) // 2] if spacings else 0
    sharpe = 0.0
    if len(bar_returns) > 1 and bar_seconds > 0:
        mean = sum(bar_returns) / len(bar_returns)
        deviation = math.sqrt(sum((r - mean) ** 2 for r in bar_returns) / (len(bar_returns) - 1))
        if deviation > 0:
            sharpe = mean / deviation * math.sqrt(365.25 * 86400 / bar_seconds)
    total_return = final_equity / capital - 1
    years = (bars[-1]["time"] - bars[0]["time"]).total_seconds() / (365.25 * 86400)
    annual_return = total_return / years if years > 0 else total_return
    returns = [trade["returnPct"] for trade in trades]
    wins = [r for r in returns if r > 0]
    losses = [r for r in returns if r < 0]
    gross_win, gross_loss = sum(wins), abs(sum(losses))
    profit_factor = gross_win / gross_loss if gross_loss > 0 else (999.0 if gross_win > 0 else 0.0)
    r_values = [trade["rMultiple"] for trade in trades if trade["rMultiple"] is not None]
    return {
        "totalReturnPct": total_return * 100.0,
        "maxDrawdownPct": max_drawdown * 100.0,
        "sharpe": sharpe,
        "calmar": annual_return / max_drawdown if max_drawdown > 0 else 0.0,
        "trades": len(trades),
        "winRatePct": len(wins) / len(trades) * 100.0 if trades else 0.0,
        "profitFactor": profit_factor,
        "finalEquity": final_equity,
        "avgTradeReturnPct": sum(returns) / len(returns) if returns else 0.0,
        "avgRMultiple": sum(r_values) / len(r_values) if r_values else 0.0,
        "stopExits": sum(1 for trade in trades if trade["exitReason"] == "stop"),
        "signalExits": sum(1 for trade in trades if trade["exitReason"] == "signal"),
        "bars": len(bars),
    }


def judge(metrics, thresholds):
    """Score 0-100 and a verdict: promote_to_research_lab, needs_review or reject."""
    score = 0.0
    score += min(metrics["winRatePct"], 100.0) * 0.30
    score += min(metrics["profitFactor"] / 2.0, 1.0) * 35.0
    score += min(metrics["trades"] / max(1.0, thresholds["minTrades"] * 3.0), 1.0) * 15.0
    score += 20.0 if metrics["totalReturnPct"] > 0 else 0.0
    score -= min(metrics["maxDrawdownPct"] / max(1.0, thresholds["maxDrawdownPct"]), 1.0) * 10.0
    score = max(0.0, min(100.0, score))

    failed = []
    if metrics["trades"] < thresholds["minTrades"]:
        failed.append("%d trades < %d" % (metrics["trades"], thresholds["minTrades"]))
    if metrics["profitFactor"] < thresholds["minProfitFactor"]:
        failed.append("profit factor %.2f < %.2f" % (metrics["profitFactor"], thresholds["minProfitFactor"]))
    if metrics["maxDrawdownPct"] > thresholds["maxDrawdownPct"]:
        failed.append("max drawdown %.2f%% > %.2f%%" % (metrics["maxDrawdownPct"], thresholds["maxDrawdownPct"]))
    if metrics["totalReturnPct"] <= 0:
        failed.append("total return %.2f%% <= 0" % metrics["totalReturnPct"])

    if not failed:
        return score, "promote_to_research_lab", "Passed every threshold: %d trades, profit factor %.2f, max drawdown %.2f%%." % (
            metrics["trades"], metrics["profitFactor"], metrics["maxDrawdownPct"])
    if metrics["totalReturnPct"] > 0:
        return score, "needs_review", "Profitable but failed: " + "; ".join(failed) + "."
    return score, "reject", "Rejected: " + "; ".join(failed) + "."


def prescan(config, base_dir):
    strategy, preset, parameters = resolve_strategy(config)
    bars, facts = load_bars(config, base_dir)
    if len(bars) < 3:
        raise EngineError("A prescan needs at least 3 bars (got %d)." % len(bars))
    capital = float(config.get("capital") or 100000.0)
    costs = dict(DEFAULT_COSTS)
    costs.update(config.get("costs") or {})
    thresholds = dict(DEFAULT_THRESHOLDS)
    thresholds.update(config.get("thresholds") or {})
    trades, commission = run_strategy(strategy, parameters, bars, costs)
    metrics = compute_metrics(bars, trades, capital, commission)
    score, verdict, reason = judge(metrics, thresholds)
    symbol = config.get("symbol") or facts.get("symbol") or ""
    timeframe = config.get("timeframe") or facts.get("timeframe") or ""
    summary = "%s on %s %s: %d trades, return %.2f%%, profit factor %.2f, max drawdown %.2f%%, win rate %.1f%% -> %s." % (
        strategy, symbol or "?", timeframe or "?", metrics["trades"], metrics["totalReturnPct"],
        metrics["profitFactor"], metrics["maxDrawdownPct"], metrics["winRatePct"], verdict)
    return {
        "success": True,
        "command": "prescan",
        "strategy": strategy,
        "preset": preset,
        "parameters": parameters,
        "symbol": symbol,
        "timeframe": timeframe,
        "datasetId": config.get("datasetId") or facts.get("datasetId") or "",
        "datasetName": config.get("datasetName") or facts.get("datasetName") or "",
        "firstBar": bars[0]["time"].isoformat(),
        "lastBar": bars[-1]["time"].isoformat(),
        "capital": capital,
        "costs": costs,
        "thresholds": thresholds,
        "metrics": metrics,
        "score": score,
        "verdict": verdict,
        "promotionReason": reason,
        "summary": summary,
        "trades": trades,
    }


# ----------------------------------------------------------------------------- commands

def read_json(path):
    if not os.path.isfile(path):
        raise EngineError("File was not found: %s" % path)
    with open(path, encoding="utf-8-sig") as handle:
        return json.load(handle)


def cmd_status(args):
    return {
        "success": True,
        "engine": ENGINE_NAME,
        "version": ENGINE_VERSION,
        "python": sys.version.split()[0],
        "enginePath": os.path.abspath(__file__),
        "strategies": sorted(STRATEGIES),
        "presetCount": len(PRESETS),
    }


def cmd_repair(args):
    checks = []
    checks.append({"name": "python>=3.8", "ok": sys.version_info >= (3, 8)})
    with open(os.path.abspath(__file__), encoding="utf-8") as handle:
        try:
            compile(handle.read(), __file__, "exec")
            checks.append({"name": "engine source compiles", "ok": True})
        except SyntaxError as error:
            checks.append({"name": "engine source compiles", "ok": False, "error": str(error)})
    for name, preset in sorted(PRESETS.items()):
        known = preset["strategy"] in STRATEGIES and set(preset["parameters"]) <= set(
            STRATEGIES.get(preset["strategy"], {}).get("parameters", {}))
        checks.append({"name": "preset %s" % name, "ok": known})
    failed = [check["name"] for check in checks if not check["ok"]]
    return {
        "success": not failed,
        "python": sys.version.split()[0],
        "checks": checks,
        "error": ("Failed checks: " + ", ".join(failed)) if failed else None,
    }


def cmd_list_strategies(args):
    return {
        "success": True,
        "strategies": [
            {"name": name, "description": spec["description"], "parameters": spec["parameters"]}
            for name, spec in sorted(STRATEGIES.items())
        ],
    }


def cmd_list_presets(args):
    return {
        "success": True,
        "presets": [
            {"name": name, "strategy": preset["strategy"],
             "parameters": dict(STRATEGIES[preset["strategy"]]["parameters"], **preset["parameters"])}
            for name, preset in sorted(PRESETS.items())
        ],
    }


def cmd_prescan(args):
    config_path = os.path.abspath(args.config)
    return prescan(read_json(config_path), os.path.dirname(config_path))


def cmd_agent_job(args):
    """Runs every candidate of <workspace>/job.json (every preset when none are listed), keeps the best."""
    workspace = os.path.abspath(args.workspace)
    job = read_json(os.path.join(workspace, "job.json"))
    candidates = job.get("candidates") or [{"preset": name} for name in sorted(PRESETS)]
    tried = []
    best = None
    for candidate in candidates:
        config = {key: value for key, value in job.items() if key != "candidates"}
        config.pop("strategy", None)
        config.pop("preset", None)
        config.pop("parameters", None)
        config.update(candidate)
        result = prescan(config, workspace)
        tried.append({"strategy": result["strategy"], "preset": result["preset"], "parameters": result["parameters"],
                      "score": result["score"], "verdict": result["verdict"],
                      "totalReturnPct": result["metrics"]["totalReturnPct"]})
        if best is None or result["score"] > best["score"]:
            best = result
    best = dict(best)
    best["command"] = "agent-job"
    best["workspacePath"] = workspace
    best["candidates"] = tried
    best["summary"] = "Agent job tried %d configurations; best: %s" % (len(tried), best["summary"])
    return best


def session_path(workspace):
    return os.path.join(workspace, "session.json")


def load_session(workspace):
    path = session_path(workspace)
    if not os.path.isfile(path):
        raise EngineError("No strategy session in %s (start one first)." % workspace)
    return read_json(path)


def save_session(workspace, state):
    with open(session_path(workspace), "w", encoding="utf-8") as handle:
        json.dump(state, handle, indent=2)


def next_actions(state):
    actions = []
    if state["status"] != "active":
        return ["Session is %s; start a new session for further research." % state["status"]]
    if not state["experiments"]:
        actions.append("Run a first experiment: send a step with a prescan config (configPath).")
    else:
        last = state["experiments"][-1]
        if last.get("verdict") == "reject":
            actions.append("Last experiment was rejected; try other parameters or another strategy.")
        elif last.get("verdict") == "needs_review":
            actions.append("Review the flagged experiment %d before going on." % last["id"])
    if state["rionChatReviewQueue"]:
        actions.append("%d item(s) wait in the Rion chat review queue." % len(state["rionChatReviewQueue"]))
    if state["bestConfigs"]:
        best = state["bestConfigs"][0]
        actions.append("Validate the best configuration (experiment %d, %s, score %.1f) in the C# validator."
                       % (best["experiment"], best["strategy"], best["score"]))
    return actions


def write_summary(workspace, state):
    path = os.path.join(workspace, "session_summary.md")
    lines = ["# Strategy session %s" % state["sessionId"], "", "Goal: %s" % state["goal"],
             "", "Status: %s, stage: %s" % (state["status"], state["stage"]), "", "## Experiments", ""]
    for experiment in state["experiments"]:
        lines.append("- %d: %s %s -> %s (score %.1f)" % (
            experiment["id"], experiment.get("strategy", ""), json.dumps(experiment.get("parameters", {})),
            experiment.get("verdict", ""), experiment.get("score") or 0.0))
    lines += ["", "## Decisions", ""]
    for decision in state["decisions"]:
        lines.append("- %s: %s" % (decision["action"], decision["reason"]))
    with open(path, "w", encoding="utf-8") as handle:
        handle.write("\n".join(lines) + "\n")
    return path


def cmd_session_start(args):
    workspace = os.path.abspath(args.workspace)
    os.makedirs(workspace, exist_ok=True)
    if os.path.isfile(session_path(workspace)):
        raise EngineError("A strategy session already exists in %s: %s" % (
            workspace, read_json(session_path(workspace)).get("sessionId")))
    state = {
        "sessionId": uuid.uuid4().hex,
        "goal": args.goal,
        "metadata": json.loads(args.metadata) if args.metadata else {},
        "status": "active",
        "stage": "research",
        "createdAt": datetime.now(timezone.utc).isoformat(),
        "messages": [],
        "experiments": [],
        "decisions": [],
        "bestConfigs": [],
        "rionChatReviewQueue": [],
    }
    save_session(workspace, state)
    return {"success": True, "sessionId": state["sessionId"], "goal": state["goal"], "metadata": state["metadata"],
            "status": state["status"], "stage": state["stage"], "nextActions": next_actions(state),
            "workspacePath": workspace}


def cmd_session_step(args):
    workspace = os.path.abspath(args.workspace)
    state = load_session(workspace)
    if state["status"] != "active":
        raise EngineError("Strategy session %s is %s." % (state["sessionId"], state["status"]))
    state["messages"].append({"at": datetime.now(timezone.utc).isoformat(), "text": args.message})
    decision = None
    experiment = None
    if args.stage:
        state["stage"] = args.stage
        if args.stage.lower() in ("complete", "completed", "closed", "done"):
            state["status"] = "completed"
        decision = {"action": "stage", "reason": "Stage set to %s." % args.stage}
    if args.config or args.report:
        experiment = {"id": len(state["experiments"]) + 1, "message": args.message}
        if args.config:
            config_path = os.path.abspath(args.config)
            result = prescan(read_json(config_path), os.path.dirname(config_path))
            experiment.update({"source": "prescan", "configPath": config_path, "strategy": result["strategy"],
                               "parameters": result["parameters"], "metrics": result["metrics"],
                               "score": result["score"], "verdict": result["verdict"],
                               "reason": result["promotionReason"]})
        else:
            report = read_json(os.path.abspath(args.report))
            stats = report.get("Stats") or report.get("metrics") or {}
            experiment.update({"source": "report", "reportPath": os.path.abspath(args.report),
                               "strategy": stats.get("strategy") or report.get("Title") or report.get("strategy") or "",
                               "parameters": {}, "metrics": stats,
                               "score": float(stats.get("score") or report.get("score") or 0.0),
                               "verdict": stats.get("verdict") or report.get("verdict") or "needs_review",
                               "reason": report.get("Summary") or report.get("summary") or ""})
        state["experiments"].append(experiment)
        verdict = experiment["verdict"]
        if verdict == "promote_to_research_lab":
            decision = {"action": "keep", "experiment": experiment["id"], "reason": experiment["reason"]}
            state["bestConfigs"].append({"experiment": experiment["id"], "strategy": experiment["strategy"],
                                         "parameters": experiment["parameters"], "score": experiment["score"]})
            state["bestConfigs"].sort(key=lambda item: item["score"], reverse=True)
            state["rionChatReviewQueue"].append({"experiment": experiment["id"],
                                                 "reason": "Promotion candidate: review before the Research Lab handoff."})
        elif verdict == "needs_review":
            decision = {"action": "review", "experiment": experiment["id"], "reason": experiment["reason"]}
            state["rionChatReviewQueue"].append({"experiment": experiment["id"], "reason": experiment["reason"]})
        else:
            decision = {"action": "discard", "experiment": experiment["id"], "reason": experiment["reason"]}
    if decision is None:
        decision = {"action": "note", "reason": "Message recorded; no experiment was run."}
    state["decisions"].append(decision)
    save_session(workspace, state)
    return {"success": True, "sessionId": state["sessionId"], "status": state["status"], "stage": state["stage"],
            "decision": decision, "experiment": experiment, "nextActions": next_actions(state),
            "rionChatReviewQueue": state["rionChatReviewQueue"], "summaryPath": write_summary(workspace, state)}


def cmd_session_summary(args):
    workspace = os.path.abspath(args.workspace)
    state = load_session(workspace)
    return {"success": True, "sessionId": state["sessionId"], "status": state["status"], "stage": state["stage"],
            "goal": state["goal"], "experiments": state["experiments"], "decisions": state["decisions"],
            "bestConfigs": state["bestConfigs"], "rionChatReviewQueue": state["rionChatReviewQueue"],
            "nextActions": next_actions(state), "summaryPath": write_summary(workspace, state)}


def build_parser():
    parser = argparse.ArgumentParser(description=ENGINE_NAME)
    commands = parser.add_subparsers(dest="command", required=True)
    for name in ("status", "repair", "list-strategies", "list-presets"):
        commands.add_parser(name).add_argument("--output")
    sub = commands.add_parser("prescan")
    sub.add_argument("--config", required=True)
    sub.add_argument("--output")
    sub = commands.add_parser("agent-job")
    sub.add_argument("--workspace", required=True)
    sub.add_argument("--output")
    sub = commands.add_parser("session-start")
    sub.add_argument("--workspace", required=True)
    sub.add_argument("--goal", required=True)
    sub.add_argument("--metadata")
    sub.add_argument("--output")
    sub = commands.add_parser("session-step")
    sub.add_argument("--workspace", required=True)
    sub.add_argument("--message", required=True)
    sub.add_argument("--stage")
    sub.add_argument("--config")
    sub.add_argument("--report")
    sub.add_argument("--output")
    sub = commands.add_parser("session-summary")
    sub.add_argument("--workspace", required=True)
    sub.add_argument("--output")
    return parser


HANDLERS = {
    "status": cmd_status,
    "repair": cmd_repair,
    "list-strategies": cmd_list_strategies,
    "list-presets": cmd_list_presets,
    "prescan": cmd_prescan,
    "agent-job": cmd_agent_job,
    "session-start": cmd_session_start,
    "session-step": cmd_session_step,
    "session-summary": cmd_session_summary,
}


def main(argv):
    args = build_parser().parse_args(argv)
    try:
        result = HANDLERS[args.command](args)
        code = 0 if result.get("success") else 1
    except (EngineError, ValueError, KeyError, OSError) as error:
        result = {"success": False, "error": str(error) or error.__class__.__name__}
        code = 1
    text = json.dumps(result, indent=2)
    if code == 0 and args.output:
        folder = os.path.dirname(os.path.abspath(args.output))
        os.makedirs(folder, exist_ok=True)
        with open(args.output, "w", encoding="utf-8") as handle:
            handle.write(text)
    sys.stdout.buffer.write(text.encode("utf-8") + b"\n")
    return code


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
