// Stand-in for the Unity scenes of the two apps and for the player's start: the root objects each scene
// holds, their wiring (stubs/UnityEngine/Wiring.cs), the layout the scene gives the state machine's
// canvases, and the [RuntimeInitializeOnLoadMethod] calls Unity makes around the scene load.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Aldalix.FiniteStateMachine;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Player
{
    public static class Scenes
    {
        // The root objects of each scene, by type name: the state machine first, the main camera, then the managers
        // and the components that the code reaches through a static Instance and that nothing creates.
        static readonly Dictionary<string, string[]> roots = new Dictionary<string, string[]>
        {
            ["mobile"] = new[]
            {
                "App.AppStateMachine", "UnityEngine.Camera", "App.AppManager", "App.AuthManager", "App.PermissionManager", "App.ARManager", "App.CacheManager",
                "App.StorageManager", "App.ImageOrVideoPicker", "App.AgoraManager", "App.LeanManager", "App.PigletManager",
                "App.FirebaseFunctionsManager", "App.ScreenManager", "App.BoldSignManager", "App.FirebaseCloudMessagingManager",
                "App.BranchManager", "Crashlytics.CrashlyticsLogger", "App.WebViewManager", "App.DocumentSignManager",
                "App.FilterActivitiesStateMachine", "App.SelectDateStateMachine", "App.ThermalStateListener",
            },
            ["desktop"] = new[]
            {
                "Desktop.DesktopStateMachine", "UnityEngine.Camera", "App.AppManager", "Desktop.DesktopAuthManager", "App.PermissionManager", "App.CacheManager",
                "App.StorageManager", "App.AgoraManager", "App.LeanManager", "App.PigletManager", "App.FirebaseFunctionsManager",
                "App.ScreenManager", "App.BoldSignManager", "App.WebViewManager", "App.FirebaseCloudMessagingManager",
                "App.DocumentSignManager", "Desktop.AutoLogoutManager", "Desktop.SideMenu.SideMenuController", "Desktop.DesktopBranchManager",
            },
        };

        // The toggles the scenes hold on: the filters the screens start from (their states' first appliedFilters).
        static readonly string[] togglesOn =
        {
            "ProjectsFilterPanel_Toggle_Active", "SalespersonViewsProjects_Toggle_ActiveProjects", "SalespersonViewsClients_Toggle_ActiveClients",
            "SalespersonViewsChatList_Toggle_Customers", "SalespersonViewsChatList_Toggle_Projects", "SalespersonViewsChatList_Toggle_Team",
        };

        // The single-choice toggles the scenes hold in one ToggleGroup, by their common name start (...Toggle).
        static readonly string[] toggleGroups =
        {
            "AdminAutoLogoutSettings_", "AdminLateActivitySettings_", "AdminOverdueActivitiesSettings_", "ProjectOverview",
        };

        // The lists the scenes fill (by field, or Type.field): the row prefabs an activity scroller picks from (task,
        // scheduled call, action), the schedule editor's days of the week, the buttons and labels of the file and
        // measurement menus (one of each), and the colours of the group chat's members.
        static readonly Dictionary<string, int> lists = new Dictionary<string, int>
        {
            ["CellViewPrefabs"] = 3, ["SalespersonViewsEditSchedule_Panel_Days"] = 7, ["SalespersonViewsEditSchedule_Toggle_DayEnabled"] = 7,
            ["SalespersonViewsEditSchedule_Panel_DisabledDays"] = 7, ["SalespersonViewsEditSchedule_ListViewer_DayTimeslots"] = 7,
            ["SharedFilesCellView.panels"] = 1, ["SharedFilesCellView.renameButtons"] = 1, ["SharedFilesCellView.viewButtons"] = 1,
            ["SharedFilesCellView.downloadButtons"] = 1, ["SharedFilesCellView.deleteButtons"] = 1, ["SharedFilesCellView.infoButtons"] = 1,
            ["SharedFilesCellView.auditTrailButtons"] = 1, ["DeleteDownloadViewPopup.nameLabels"] = 1, ["DeleteDownloadViewPopup.cancelButtons"] = 1,
            ["DeleteDownloadViewPopup.viewButtons"] = 1, ["DeleteDownloadViewPopup.downloadButtons"] = 1, ["DeleteDownloadViewPopup.deleteButtons"] = 1,
            ["DeleteDownloadViewPopup.renameButtons"] = 1, ["DeleteDownloadViewPopup.infoButtons"] = 1, ["MeasurementDescriptionPopup.nameLabels"] = 1,
            ["MeasurementDescriptionPopup.descriptionLabels"] = 1, ["MeasurementDescriptionPopup.closeButtons"] = 1, ["MeasurementDescriptionPopup.watchButtons"] = 1,
            ["chatColors"] = 2, ["ChatScroller.ScrollerController.prefabs"] = 7, ["App.GroupChatScrollerController.prefabs"] = 7,
        };

        // The references the scenes leave unassigned (a contributors list picks several people: its rows share no toggle group).
        static readonly string[] unassigned = { "ContributorScrollerController.toggleGroup" };

        public static StateMachine Load(string scene)
        {
            FrameLoop.Reset();
            bool mobile = scene == "mobile";
            Application.platform = mobile ? RuntimePlatform.Android : RuntimePlatform.WindowsPlayer;
            Application.isMobilePlatform = mobile;
            var app = typeof(StateMachine).Assembly;
            RuntimeInitialize(RuntimeInitializeLoadType.BeforeSceneLoad, !mobile);
            var types = roots[scene].Select(n => app.GetType(n) ?? typeof(FrameLoop).Assembly.GetType(n, true));
            var loaded = FrameLoop.LoadScene(types, l => Arrange(l, !mobile));
            RuntimeInitialize(RuntimeInitializeLoadType.AfterSceneLoad, !mobile);
            return loaded.OfType<StateMachine>().First();
        }

        // As Unity does for the game's and the plug-ins' assemblies: before the scene, in Unity's order, the methods of
        // every load type but AfterSceneLoad; after it, those. The code under UNITY_STANDALONE_WIN (App.BranchWindows)
        // is only in the Windows build, the desktop app's.
        public static void RuntimeInitialize(RuntimeInitializeLoadType when, bool windowsBuild)
        {
            var order = new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad };
            var methods = new[] { typeof(StateMachine).Assembly, typeof(FrameLoop).Assembly }.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(m => windowsBuild || m.method.DeclaringType.Namespace != "App.BranchWindows")
                .Where(m => m.attribute != null && (m.attribute.loadType == RuntimeInitializeLoadType.AfterSceneLoad) == (when == RuntimeInitializeLoadType.AfterSceneLoad))
                .OrderBy(m => Array.IndexOf(order, m.attribute.loadType));
            foreach (var (m, _) in methods)
            {
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }

        // As the scenes hold them: the desktop scene's AppManager has isDesktop on; popups and panels start hidden
        // (the canvases they show are disabled); each screen canvas of a state machine starts disabled (its state's
        // Enter shows it), and the controls named after it (homeState_Button_Login for homeState_Canvas,
        // ProjectOverviewButtonBack for ProjectOverviewCanvas) sit under it.
        static void Arrange(List<Component> loaded, bool desktop)
        {
            if (desktop) foreach (var m in UnityEngine.Object.FindObjectsOfType<App.AppManager>(true)) m.isDesktop = true;
            // The scene's one camera, that every Camera field refers to (the AR camera on the phone), is the main camera.
            foreach (var camera in loaded.OfType<Camera>()) { camera.name = "Main Camera"; camera.tag = "MainCamera"; }
            foreach (var component in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true).Where(p => !(p is StateMachine)))
                foreach (var f in Wiring.SerializedFields(component.GetType()).Where(f => f.FieldType == typeof(Canvas)))
                    if (f.GetValue(component) is Canvas c && c.gameObject != component.gameObject) c.enabled = false;
            FillLists();
            foreach (var component in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true))
                foreach (var f in Wiring.SerializedFields(component.GetType()).Where(f => unassigned.Contains(component.GetType().Name + "." + f.Name)))
                    f.SetValue(component, null);
            foreach (var machine in loaded.OfType<StateMachine>()) ArrangeScreens(machine);
            // The phone number dropdowns hold the supported countries, in the order Country.GetSupportedCountryByIndex reads them.
            var countries = App.Country.GetSupportedCountries().Select(c => new TMP_Dropdown.OptionData(c.CountryCode + " " + c.DisplayName)).ToList();
            foreach (var component in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true))
                foreach (var f in Wiring.SerializedFields(component.GetType()).Where(f => f.FieldType == typeof(TMP_Dropdown)
                    && (f.Name.Contains("Dropdown_Phone") || f.Name.Contains("CountryCode") || f.Name == "dropdownPhone")))
                    if (f.GetValue(component) is TMP_Dropdown d && d.options.Count == 0) d.options.AddRange(countries);
            // The register screens' agreement, whose links open the Terms of use ("T & C") and the Privacy policy.
            foreach (var machine in loaded.OfType<StateMachine>())
                if (machine.GetType().GetField("SalespersonRegister_Text_Agreement")?.GetValue(machine) is TMP_Text agreement)
                    agreement.text = "I agree to the <link=\"T & C\">Terms of use</link> and the <link=\"Privacy\">Privacy policy</link>";
            // A desktop chat's textComponent (textRect is its rect) is its input field's text, in the field's text area.
            foreach (dynamic chat in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true).Where(m => m is Desktop.DesktopChatSystem || m is App.DesktopGroupChatSystem))
            {
                chat.textComponent.transform.parent.SetParent(chat.messageInputField.transform, false);
                chat.messageInputField.textComponent = chat.textComponent;
                chat.textRect = chat.textComponent.rectTransform;
            }
        }

        static void FillLists()
        {
            var prefabs = new GameObject("Scene prefabs");
            prefabs.SetActive(false);
            foreach (var component in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true))
                foreach (var f in Wiring.SerializedFields(component.GetType()))
                {
                    var type0 = component.GetType();
                    if (!lists.TryGetValue(type0.FullName + "." + f.Name, out var count) && !lists.TryGetValue(type0.Name + "." + f.Name, out count)
                        && !lists.TryGetValue(f.Name, out count)) continue;
                    if (!(f.GetValue(component) is IList list) || list.Count > 0) continue;
                    var type = f.FieldType.IsArray ? f.FieldType.GetElementType() : f.FieldType.GetGenericArguments()[0];
                    var holder = new GameObject(f.Name + " (parent)");
                    holder.transform.SetParent(f.Name.Contains("Prefab") ? prefabs.transform : component.transform, false);
                    for (int i = 0; i < count; i++)
                    {
                        if (type == typeof(Color)) { list.Add(i == 0 ? Color.white : Color.gray); continue; }
                        var element = new GameObject(f.Name + i);
                        element.transform.SetParent(holder.transform, false);
                        list.Add(type == typeof(GameObject) ? element : (object)element.AddComponent(RowType(type, i, f.Name)));
                    }
                }
            // A list viewer's Item is the prefab of its rows (it clears its own children when it redraws).
            foreach (var viewer in UnityEngine.Object.FindObjectsOfType<App.ListViewer>(true))
                if (viewer.Item && viewer.Item.transform.parent?.parent == viewer.transform) viewer.Item.transform.parent.SetParent(prefabs.transform, false);
            // A call schedule's time slots: a row of toggles (two on the phone, four on the desktop), each with its two labels
            // under Background, in a list that sits under the slots' toggle group.
            foreach (var machine in UnityEngine.Object.FindObjectsOfType<StateMachine>(true))
                foreach (var f in Wiring.SerializedFields(machine.GetType()).Where(f => f.Name.EndsWith("ScheduleCall_ListViewer_AvailableTimes")))
                {
                    var list = (App.ListViewer)f.GetValue(machine);
                    var group = (Component)Wiring.SerializedFields(machine.GetType()).First(g => g.Name == f.Name.Replace("ListViewer_AvailableTimes", "ToggleGroup_TimeSlots")).GetValue(machine);
                    for (int t = 0; t < (machine is App.AppStateMachine ? 2 : 4); t++)
                    {
                        var toggle = new GameObject("Slot" + t).AddComponent<Toggle>();
                        toggle.transform.SetParent(list.Item.transform, false);
                        list.Item.Toggles.Add(toggle);
                        var background = new GameObject("Background");
                        background.transform.SetParent(toggle.transform, false);
                        for (int l = 0; l < 2; l++)
                        {
                            var label = new GameObject("Label" + l).AddComponent<TextMeshProUGUI>();
                            label.transform.SetParent(background.transform, false);
                            list.Item.Labels.Add(label);
                        }
                    }
                    list.transform.parent.SetParent(group.transform, false);
                }
        }

        // An activity row prefab is the cell view of its kind: the task, scheduled-call and action subclasses, in that order.
        static Type RowType(Type type, int index, string field) => field != "CellViewPrefabs" ? type :
            type.Assembly.GetTypes().First(t => type.IsAssignableFrom(t) && t.Name.Contains(new[] { "Task", "ScheduledCall", "Action" }[index]));

        static void ArrangeScreens(StateMachine machine)
        {
            var fields = Wiring.SerializedFields(machine.GetType()).ToList();
            foreach (var f in fields.Where(f => togglesOn.Contains(f.Name)))
                ((Toggle)f.GetValue(machine)).SetIsOnWithoutNotify(true);
            foreach (var prefix in toggleGroups)
            {
                var group = new GameObject(prefix + "ToggleGroup").AddComponent<ToggleGroup>();
                group.transform.SetParent(machine.transform, false);
                foreach (var f in fields.Where(f => f.FieldType == typeof(Toggle) && f.Name.StartsWith(prefix) && f.Name.EndsWith("Toggle")))
                    ((Toggle)f.GetValue(machine)).group = group;
            }
            var canvases = fields.Where(f => f.FieldType == typeof(Canvas) && f.Name.Length > 6 && f.Name.EndsWith("Canvas"))
                .Select(f => (prefix: f.Name.Substring(0, f.Name.Length - 6), canvas: (Canvas)f.GetValue(machine)))
                .Where(c => c.canvas != null).OrderByDescending(c => c.prefix.Length).ToList();
            foreach (var (_, canvas) in canvases) canvas.enabled = false;
            foreach (var f in fields)
            {
                var value = f.GetValue(machine);
                if (value is IList list && list.Count > 0) value = list[0];
                if (!(value is UnityEngine.Object o) || !o || FrameLoop.Roots.Contains(o)) continue;
                var t = (o as GameObject)?.transform ?? (o as Component)?.transform;
                var owner = canvases.FirstOrDefault(c => f.Name.StartsWith(c.prefix) && c.canvas.transform != t);
                // Else the one screen whose name begins with the control's first word (ArchivedNotification_Email_Text
                // for ArchivedNotificationState_Canvas).
                var word = f.Name.Split('_')[0];
                var named = canvases.Where(c => c.prefix.StartsWith(word) && c.canvas.transform != t).ToList();
                if (owner.canvas == null && f.Name.Contains('_') && !f.Name.EndsWith("Canvas") && named.Count == 1) owner = named[0];
                if (t != null && owner.canvas != null && t.parent != null && t.parent.parent == machine.transform)
                    t.parent.SetParent(owner.canvas.transform, false);
            }
        }
    }
}
