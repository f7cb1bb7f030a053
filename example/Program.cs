/*
 * The example host: plays the part of MelonLoader and the game. It creates the mod, starts it,
 * raises the pre-load event, loads a save in the stand-in world and then runs the steps given on
 * the command line, one frame at a time at 60 fps, printing the mod's log and what changes on screen.
 *
 *   dotnet run --project example -- [set:Entry=value...] [day hhmm cash] [steps...]
 *
 * Settings before the day stand as saved ones: they are in the mod's category when it starts.
 * Steps: frames:N  tap:KEY[+KEY...] (modifiers held, the last key tapped; "use" is the use key)
 *        walk:stall | walk:away  click:ROW,QTY (a buy button) | click:close  set:Entry=value
 *        time:Day,hhmm  mix:base,mixerKey  take:fxKey | clear:fxKey  fill  unload | load
 * With no steps, a tour of every job runs.
 */
using MelonLoader;
using StandIn;
using UnityEngine;
using WeekendMarketMod;
using Il2CppScheduleOne;
using Il2CppScheduleOne.PlayerScripts;

var saved = args.TakeWhile(a => a.StartsWith("set:")).ToArray();
args = args[saved.Length..];
var day = args.Length > 0 && Enum.TryParse<S1API.GameTime.Day>(args[0], true, out var d) ? d : S1API.GameTime.Day.Friday;
int hhmm = args.Length > 1 && int.TryParse(args[1], out var t) ? t : 1400;
float cash = args.Length > 2 && float.TryParse(args[2], out var c) ? c : 20000f;
var steps = args.Skip(3).ToList();
if (steps.Count == 0)
    steps = ("frames:120 frames:840 walk:stall frames:2 tap:use frames:3 tap:Alpha1 frames:2 click:2,5 frames:2 " +
             "set:PriceMultiplier=100 tap:Alpha3 frames:2 set:PriceMultiplier=1 tap:Escape frames:4 " +
             "mix:ogkush,ballistic_yoke frames:40 take:agro frames:2 clear:agro frames:2 time:Sunday,1900 frames:400 " +
             "time:Monday,0600 frames:70 set:DevKeys=true tap:LeftControl+M frames:2 tap:KeypadMultiply frames:2 " +
             "tap:LeftControl+LeftShift+M tap:KeypadDivide walk:stall frames:2 tap:use frames:3 fill tap:Alpha6 frames:2 " +
             "tap:Escape frames:4 tap:LeftControl+LeftAlt+M tap:KeypadPlus unload frames:2").Split(' ').ToList();

var save = Path.Combine(Path.GetTempPath(), "wm_example_save");
// A fresh save each run, so this week's texts haven't gone out yet.
if (Directory.Exists(save)) Directory.Delete(save, true);
Directory.CreateDirectory(save);
foreach (var s in saved)
    MelonPreferences.CreateCategory(Wm.Folder).CreateEntry(s[4..].Split('=')[0], s.Split('=')[1]);
var mod = new MarketCore();
mod.OnInitializeMelon();
World.PreLoad();
World.LoadSave(save, day, hhmm, cash);
Console.WriteLine($"[host] save loaded: {day} {hhmm:0000}, cash ${cash}");

var shown = new Dictionary<string, string>();
void Frame()
{
    Engine.BeginFrame(1f / 60f);
    mod.OnUpdate();
    mod.OnLateUpdate();
    Engine.Gui(mod.OnGUI);
    Engine.EndFrame();
    // What the player would see change on screen.
    Show("market", Market.IsOpen ? $"up at {Spot.Position} ({Spot.Chosen?.Where})" : "down");
    Show("map marker", Market._poi != null ? $"\"{Market._poi.Label}\" at {Market._poi.Position}" : "none");
    Show("Rocco", RoccoPike.Instance == null ? "not spawned" : Rocco._pinned ? $"pinned at {RoccoPike.Instance.gameObject.transform.position}" : "spawned");
    Show("prompt", Market.Hint ?? "none");
    Show("shop window", MarketScreen.Open ? "open" : "closed");
    Show("shop message", MarketScreen._toast ?? "none");
    Show("cash", Market.Cash.ToString("0"));
    Show("pockets", string.Join(", ", PlayerInventory.Instance?.Slots.Where(i => i != null).Select(i => $"{i.Quantity} {i.Name}") ?? new string[0]));
    Show("effects on", string.Join(",", Mixers.All.Where(m => EffectHooks.Has(m.FxKey)).Select(m => m.FxKey)));
}
void Show(string what, string now)
{
    if (shown.TryGetValue(what, out var was) && was == now) return;
    shown[what] = now;
    Console.WriteLine($"[host] {what}: {now}");
}
KeyCode Key(string name) => name == "use" ? ElleFen.FortifyApi.UseKey : Enum.Parse<KeyCode>(name, true);

foreach (var step in steps)
{
    Console.WriteLine($"[step] {step}");
    var (verb, arg) = step.Contains(':') ? (step[..step.IndexOf(':')], step[(step.IndexOf(':') + 1)..]) : (step, "");
    switch (verb)
    {
        case "frames":
            for (int i = int.Parse(arg); i > 0; i--) Frame();
            break;
        case "tap":
            var keys = arg.Split('+').Select(Key).ToArray();
            foreach (var k in keys[..^1]) Engine.Press(k);
            Engine.Tap(keys[^1]);
            Frame();
            foreach (var k in keys[..^1]) Engine.Release(k);
            break;
        case "walk":
            // The player walks up to the table and looks at it, or walks off.
            var p = Player.Local.transform;
            if (arg == "stall" && Market._table != null)
            {
                var front = Market._table.position + Market._stall.transform.forward * 1.6f;
                p.position = new Vector3(front.x, Market._stall.transform.position.y, front.z);
                p.rotation = Quaternion.LookRotation(-Market._stall.transform.forward, Vector3.up);
            }
            else p.position += Vector3.forward * 30f;
            Frame();
            break;
        case "click":
            // Buy buttons sit at x 736, 798, 860 in the window's layout, rows 98 points apart from 112.
            var rect = arg == "close" ? MarketScreen.R(802, 18, 130, 40)
                : MarketScreen.R(736 + 62 * Array.IndexOf(new[] { 1, 5, 10 }, int.Parse(arg.Split(',')[1])),
                                 112 + 98 * (int.Parse(arg.Split(',')[0]) - 1) + 24, 56, 42);
            Engine.SetMouse(new Vector2(rect.x + rect.width / 2f, rect.y + rect.height / 2f));
            Engine.Click();
            Frame();
            break;
        case "set":
            var (name, value) = (arg.Split('=')[0], arg.Split('=')[1]);
            var cat = MelonPreferences.GetCategory(Wm.Folder);
            switch (cat.GetEntry(name))
            {
                case MelonPreferences_Entry<bool> b: b.Value = bool.Parse(value); break;
                case MelonPreferences_Entry<int> n: n.Value = int.Parse(value); break;
                case MelonPreferences_Entry<float> f: f.Value = float.Parse(value); break;
            }
            break;
        case "time":
            World.SetTime(Enum.Parse<S1API.GameTime.Day>(arg.Split(',')[0], true), int.Parse(arg.Split(',')[1]));
            break;
        case "mix":
            World.CreateMix(arg.Split(',')[0], Mixers.ByKey(arg.Split(',')[1]).Id, arg.Replace(',', '_'));
            break;
        case "take":
        case "clear":
            // The player takes a product with the mixer's effect, or it wears off.
            if (verb == "take") Mixers.ByKey(arg).Effect.ApplyToPlayer(Player.Local);
            else Mixers.ByKey(arg).Effect.ClearFromPlayer(Player.Local);
            break;
        case "fill":
            // Every stack is topped up and every empty slot gets a full stack of a vanilla product.
            var inv = PlayerInventory.Instance;
            for (int i = 0; i < inv.Slots.Length; i++)
                if (inv.Slots[i] == null) inv.Slots[i] = Registry.GetItem("ogkush").GetDefaultInstance(20);
                else inv.Slots[i].Quantity = inv.Slots[i].StackLimit;
            break;
        case "unload":
            World.Unload();
            Frame();
            break;
        case "load":
            World.LoadSave(save, day, hhmm, cash);
            break;
    }
}
