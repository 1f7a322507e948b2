// Stand-in for the Unity player's screen and touch: the console's commands (screen, click, type, pick,
// file, wait, quit) on the objects of the loaded scene.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Aldalix.FiniteStateMachine;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Wheel = DanielLochner.Assets.SimpleScrollSnap.SimpleScrollSnap;

namespace Player
{
    public static class PlayerConsole
    {
        // Runs one command line; returns what it prints (the state and popups after it).
        public static string Run(string line, StateMachine machine)
        {
            var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "";
            var output = new StringBuilder();
            // As Unity's event system does, an exception thrown by a click's, value change's or end edit's listener is logged and the app goes on.
            try
            {
                switch (parts[0])
                {
                    case "screen":
                        return Screen(machine);
                    case "click":
                        Click(Find(parts.ElementAtOrDefault(1), output), parts.ElementAtOrDefault(2), output);
                        break;
                    case "type":
                        var input = Get<TMP_InputField>(Find(parts.ElementAtOrDefault(1), output));
                        input?.Type(parts.ElementAtOrDefault(2) ?? "");
                        break;
                    case "pick":
                        var picked = Find(parts.ElementAtOrDefault(1), output);
                        if (!int.TryParse(parts.ElementAtOrDefault(2), out var index)) break;
                        if (Get<TMP_Dropdown>(picked) is TMP_Dropdown dropdown) dropdown.value = index;
                        if (Get<Wheel>(picked) is Wheel wheel && index < wheel.Content.childCount) wheel.GoToPanel(index);
                        break;
                    case "file":
                        StandIns.PickerAnswers.Enqueue(line.Trim().Substring(4).Trim());
                        return "";
                    case "tap":
                    case "drag":
                    case "twist":
                        var n = Numbers(line.Trim().Substring(parts[0].Length)) ?? new float[0];
                        var pointer = UnityEngine.InputSystem.Pointer.current;
                        if (parts[0] == "tap" && n.Length == 2) pointer.Press(new Vector2(n[0], n[1]));
                        if (parts[0] == "drag" && n.Length == 4) pointer.Drag(new Vector2(n[0], n[1]), new Vector2(n[2], n[3]));
                        if (parts[0] == "twist" && n.Length == 3) pointer.Twist(new Vector2(n[0], n[1]), n[2]);
                        break;
                    case "wait":
                        FrameLoop.RunFor(float.Parse(parts.ElementAtOrDefault(1) ?? "1", CultureInfo.InvariantCulture), realTime: true);
                        break;
                    case "quit":
                        FrameLoop.Quit();
                        return "";
                    default:
                        return "commands: screen, click NAME [X Y | LINK], type NAME TEXT, pick NAME INDEX, tap X Y, drag X1 Y1 X2 Y2, twist X Y DEGREES, file PATH, wait SECONDS, quit\n";
                }
            }
            catch (Exception e) { Debug.LogException(e); }
            FrameLoop.RunUntilIdle();
            return output + Status(machine);
        }

        public static string Status(StateMachine machine)
        {
            var s = new StringBuilder("state: " + machine.GetCurrentState()?.name + "\n");
            var popups = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(p => p.GetType().Name.Contains("Popup")).Select(p => p.gameObject);
            foreach (var popup in popups.Distinct().Where(g => g.GetComponentsInChildren<Canvas>(true).FirstOrDefault() is Canvas c && c.enabled))
                s.Append("popup: " + popup.name + Labels(popup) + "\n");
            return s.ToString();
        }

        // The texts of the labels within a popup (not its wheels' panels), or (all false) of an object's own: a button's, a wheel panel's.
        static string Labels(GameObject g, bool all = true) => string.Concat((all ? g.GetComponentsInChildren<TMP_Text>().Where(t => t.GetComponentInParent<Wheel>() == null)
            : g.transform.Cast<Transform>().Where(c => c.gameObject.activeSelf).Select(c => Get<TMP_Text>(c.gameObject)).Where(t => t != null))
            .Where(t => !string.IsNullOrEmpty(t.text)).Select(t => " | " + t.text));

        // The numbers a command's arguments give (invariant culture), or null when one is no number.
        static float[] Numbers(string text)
        {
            var n = text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(v => float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : float.NaN).ToArray();
            return n.Any(float.IsNaN) ? null : n;
        }

        // Looks a component up without adding it (GetComponent adds a missing UI component, as the scene would hold it).
        static T Get<T>(GameObject g) where T : Component => g == null ? null : g.GetComponents<T>().FirstOrDefault();

        static IEnumerable<GameObject> Objects() => UnityEngine.Object.FindObjectsOfType<Transform>(true).Select(t => t.gameObject);

        static GameObject Find(string name, StringBuilder output)
        {
            if (string.IsNullOrEmpty(name)) { output.Append("which object?\n"); return null; }
            // A part rowN names the list row (scroller cell) of data index N; a last part Name#K the K-th of the objects so named.
            var path = name.Split('/');
            int nth = 0, hash = path[^1].LastIndexOf('#');
            if (hash > 0 && int.TryParse(path[^1].Substring(hash + 1), out nth)) path[^1] = path[^1].Substring(0, hash);
            int row = -1;
            var rowPart = path.FirstOrDefault(p => p.StartsWith("row") && int.TryParse(p.Substring(3), out row));
            if (rowPart != null) path = path.Where(p => p != rowPart).ToArray();
            var found = Objects().Where(g => g.name == path[^1] && Matches(g.transform.parent, path, path.Length - 2)
                && (rowPart == null || g.GetComponentsInParent<EnhancedUI.EnhancedScroller.EnhancedScrollerCellView>(true).Any(c => c.dataIndex == row && c.gameObject.activeInHierarchy))).ToList();
            // Those on the screen are meant first, else the active ones.
            var shown = found.Where(Shown).ToList();
            if (shown.Count == 0) shown = found.Where(g => g.activeInHierarchy).ToList();
            if (shown.Count > 0) found = shown;
            if (nth > 0) found = found.Skip(nth - 1).Take(1).ToList();
            if (found.Count == 1) return found[0];
            output.Append(found.Count == 0 ? "no object " + name + "\n" : found.Count + " objects named " + name + ": give a path a/b/" + path[^1] + " or " + path[^1] + "#1.." + found.Count + "\n");
            return null;
        }

        // Each earlier part of a path names an ancestor, in order.
        static bool Matches(Transform t, string[] path, int i)
        {
            if (i < 0) return true;
            for (; t != null; t = t.parent)
                if (t.name == path[i]) return Matches(t.parent, path, i - 1);
            return false;
        }

        static void Click(GameObject g, string at, StringBuilder output)
        {
            if (g == null) return;
            var toggle = Get<Toggle>(g);
            var button = g.GetComponents<Button>().FirstOrDefault();
            if (toggle != null && button == null) { toggle.Press(); return; }
            if (button == null) { PointerClick(g, at, output); return; }
            if (!button.IsInteractable() || !button.isActiveAndEnabled) output.Append(g.name + " can't be pressed now\n");
            button.Press();
        }

        // A pointer click on an object that takes one (an EventTrigger, an IPointerClickHandler): at X Y of its rect (0 0 bottom
        // left, 1 1 top right; the middle when not given), or on the link of its text that has the id LINK.
        static void PointerClick(GameObject g, string at, StringBuilder output)
        {
            var handlers = g.GetComponents<IPointerClickHandler>().Where(h => h is Behaviour b && b.isActiveAndEnabled).ToList();
            if (handlers.Count == 0) { output.Append(g.name + " is no button\n"); return; }
            var t = (RectTransform)g.transform;
            var xy = Numbers(at ?? "0.5 0.5");
            Vector3 point;
            if (xy?.Length == 2)
                point = new Vector3(t.rect.xMin + xy[0] * t.rect.width, t.rect.yMin + xy[1] * t.rect.height);
            else
            {
                var info = Get<TMP_Text>(g)?.textInfo;
                int link = info == null ? -1 : Array.FindIndex(info.linkInfo, l => l.GetLinkID() == at);
                if (link < 0) { output.Append(g.name + " has no link " + at + "\n"); return; }
                var c = info.characterInfo[info.linkInfo[link].linkTextfirstCharacterIndex];
                point = (c.bottomLeft + c.topRight) / 2;
            }
            var data = new PointerEventData(EventSystem.current) { position = t.TransformPoint(point) };
            // A handler's exception is logged and the others still run.
            foreach (var h in handlers)
                try { h.OnPointerClick(data); } catch (Exception e) { Debug.LogException(e); }
        }

        public static string Screen(StateMachine machine)
        {
            var s = new StringBuilder(Status(machine));
            // The canvases that no other canvas holds; a nested one shows within its parent.
            foreach (var canvas in UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.enabled && c.transform.parent?.GetComponentInParent<Canvas>(true) == null))
            {
                s.Append("[" + canvas.name + "]\n");
                Describe(canvas.transform, s, "  ");
            }
            // The rows of the lists that sit outside the canvases, by the list's controller.
            var rows = UnityEngine.Object.FindObjectsOfType<EnhancedUI.EnhancedScroller.EnhancedScrollerCellView>()
                .Where(c => c.GetComponentInParent<Canvas>() == null && c.GetComponentsInParent<EnhancedUI.EnhancedScroller.EnhancedScroller>().Any());
            foreach (var list in rows.GroupBy(c => c.GetComponentsInParent<MonoBehaviour>().FirstOrDefault(m => m is EnhancedUI.EnhancedScroller.IEnhancedScrollerDelegate)?.name ?? "list"))
            {
                s.Append("[rows of " + list.Key + "]\n");
                foreach (var cell in list.OrderBy(c => c.dataIndex))
                {
                    s.Append("  row" + cell.dataIndex + "\n");
                    Describe(cell.transform, s, "    ");
                }
            }
            return s.ToString();
        }

        static void Describe(Transform t, StringBuilder s, string indent)
        {
            foreach (Transform child in t)
            {
                var g = child.gameObject;
                if (!g.activeSelf) continue;
                if (Get<Canvas>(g) is Canvas inner && !inner.enabled || Get<CanvasGroup>(g)?.alpha == 0) continue;
                var line = Line(g);
                if (line != null) s.Append(indent + line + "\n");
                if (Get<Wheel>(g) == null) Describe(child, s, line != null ? indent + "  " : indent);
            }
        }

        // On the screen (as `screen` lists it): active, under canvases that are all enabled and no transparent canvas group, or in a list row.
        static bool Shown(GameObject g)
        {
            var canvases = g.GetComponentsInParent<Canvas>(true);
            return g.activeInHierarchy && canvases.All(c => c.enabled) && g.GetComponentsInParent<CanvasGroup>().All(c => c.alpha > 0)
                && (canvases.Length > 0 || g.GetComponentInParent<EnhancedUI.EnhancedScroller.EnhancedScrollerCellView>() != null);
        }

        // The name a command takes: of several shown objects so named, Ancestor/Name by the nearest ancestor that tells it
        // apart (teamsButton/button), else Name#K for the K-th of them.
        static string Typed(GameObject g)
        {
            var same = Objects().Where(o => o.name == g.name && Shown(o)).ToList();
            if (same.Count < 2) return g.name;
            for (var a = g.transform.parent; a != null; a = a.parent)
                if (!a.name.Contains(' ') && same.Count(o => Matches(o.transform.parent, new[] { a.name, g.name }, 0)) == 1) return a.name + "/" + g.name;
            return g.name + "#" + (same.IndexOf(g) + 1);
        }

        static string Line(GameObject g)
        {
            foreach (var c in g.GetComponents<Component>())
                switch (c)
                {
                    case TMP_InputField i: return "input " + Typed(g) + ": " + i.text;
                    case TMP_Dropdown d: return "dropdown " + Typed(g) + ": " + string.Join(", ", d.options.Select((o, n) => (n == d.value ? "*" : "") + n + "=" + o.text));
                    case Toggle tg: return "toggle " + Typed(g) + ": " + (tg.isOn ? "on" : "off");
                    case Button b: return "button " + Typed(g) + Labels(g, false) + (b.interactable ? "" : " (disabled)");
                    case Wheel w: return "wheel " + Typed(g) + string.Concat(w.Content.Cast<Transform>().Skip(w.SelectedPanel).Take(1).Select(p => Labels(p.gameObject, false)));
                    case TMP_Text l when !string.IsNullOrEmpty(l.text) && g.GetComponentInParent<TMP_InputField>() == null
                        && Get<Button>(g.transform.parent?.gameObject) == null && !g.GetComponents<IPointerClickHandler>().Any(): return "label " + g.name + ": " + l.text;
                    case EnhancedUI.EnhancedScroller.EnhancedScrollerCellView cell: return "row " + cell.dataIndex + " " + g.name;
                    case IPointerClickHandler when Get<Button>(g) == null && Get<Toggle>(g) == null:
                        return "clickable " + Typed(g) + string.Concat(Get<TMP_Text>(g)?.textInfo.linkInfo.Select(l => " | link " + l.GetLinkID()) ?? new string[0]);
                }
            return null;
        }
    }
}
