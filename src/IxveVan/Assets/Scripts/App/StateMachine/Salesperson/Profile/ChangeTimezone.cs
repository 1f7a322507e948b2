/*
 * Lets the user pick a time zone from a dropdown of IANA zones and holds the choice in fields for
 * derived states to save. Enter wires the buttons, builds the zone list, fills the dropdown from
 * it in the same order and selects the user's current zone. Because of that shared order, a
 * dropdown index is also an index into timeZones. OnSaveChangesClicked only records the selection.
 * OnUpdatedSuccess writes the IANA id to the signed-in user and returns to the previous state.
 */
using UnityEngine;
using System.Collections.Generic;
using Aldalix.FiniteStateMachine;
using System;
using System.Linq;
using TimeZoneConverter;
using App;

public class ChangeTimezone : State
{
    protected AppStateMachine _sm;
    protected TimeZoneInfo newTimezone;
    protected string newTimezoneIANA;
    [SerializeField] protected Canvas changeTimezone_Canvas;
    [SerializeField] protected UnityEngine.UI.Button changeTimezone_Button_Back;
    [SerializeField] protected UnityEngine.UI.Button changeTimezone_Button_SaveChanges;
    [SerializeField] protected TMPro.TMP_Dropdown changeTimezone_Dropdown_AvailableTimezones;

    /// <summary>
    /// IANA id paired with its resolved zone; this list's order defines the dropdown option order.
    /// </summary>
    protected List<(string Iana, TimeZoneInfo Info)> timeZones;
    protected List<TimeZoneInfo> availableTimezones = new List<TimeZoneInfo>();
    protected Dictionary<string, TimeZoneInfo> availableTimezonesIANA = new Dictionary<string, TimeZoneInfo>();
    public ChangeTimezone(string name, AppStateMachine stateMachine) : base(name, stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        changeTimezone_Canvas.enabled = true;
        changeTimezone_Button_Back.onClick.AddListener(OnButtonBackClicked);
        changeTimezone_Button_SaveChanges.onClick.AddListener(OnSaveChangesClicked);

        // Order matters: both the dropdown options and the selected index are taken from
        // timeZones.
        BuildTimeZoneList();
        BuildDropdown();
        SetActiveValue();

        Display();
    }

    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }

    public override void Exit()
    {
        base.Exit();

        changeTimezone_Canvas.enabled = false;
        changeTimezone_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        changeTimezone_Button_SaveChanges.onClick.RemoveListener(OnSaveChangesClicked);
    }

    public override bool Validate()
    {
        return true;
    }

    public override void Display()
    {
        base.Display();

    }

    public override void Clear()
    {
        base.Clear();

        newTimezone = null;
    }

    void OnButtonBackClicked() { _sm.Back(); }

    private void BuildTimeZoneList()
    {
        timeZones = new List<(string Iana, TimeZoneInfo Info)>();

        // Names that TZConvert cannot resolve to a TimeZoneInfo are left out.
        foreach (var iana in TZConvert.KnownIanaTimeZoneNames)
        {
            if (TZConvert.TryGetTimeZoneInfo(iana, out var info))
            {
                timeZones.Add((iana, info));
            }
        }

        // The device zone is expressed as an IANA id, converting a Windows id when the platform
        // reports none, and is added if the known list lacks it.
        var localIana = (TimeZoneInfo.Local.HasIanaId ? TimeZoneInfo.Local.Id : TZConvert.WindowsToIana(TimeZoneInfo.Local.Id));
        if (!timeZones.Any(t => t.Iana == localIana))
        {
            timeZones.Add((localIana, TimeZoneInfo.Local));
        }

        // Sorted by standard offset only, so a UTC-05:00 zone precedes a UTC+01:00 one; OrderBy is
        // stable, so zones with equal offsets keep their earlier order.
        timeZones = timeZones
            .OrderBy(t => t.Info.BaseUtcOffset)
            .ToList();
    }

    private void BuildDropdown()
    {
        List<TMPro.TMP_Dropdown.OptionData> options = new List<TMPro.TMP_Dropdown.OptionData>();

        foreach (var t in timeZones)
        {
            options.Add(new TMPro.TMP_Dropdown.OptionData(t.Info.DisplayNameIOS(t.Iana)));
        }

        changeTimezone_Dropdown_AvailableTimezones.options = options;
    }

    private void SetActiveValue()
    {
        var userIana = _sm.AuthManager.User.TimeZoneId;
        // The stored value "Local" stands for the device zone and is resolved to its IANA id
        // before the lookup.
        if (userIana == "Local") 
            userIana = (TimeZoneInfo.Local.HasIanaId ? TimeZoneInfo.Local.Id : TZConvert.WindowsToIana(TimeZoneInfo.Local.Id));

        int index = timeZones.FindIndex(t => t.Iana == userIana);
        // An unknown stored id falls back to the first entry, the one with the lowest offset, with
        // a warning.
        if (index < 0)
        {
            Debug.LogWarning("Timezone not found in dropdown: " + userIana);
            index = 0;
        }
        
        changeTimezone_Dropdown_AvailableTimezones.value = index;
        changeTimezone_Dropdown_AvailableTimezones.RefreshShownValue();
    }

    /// <summary>
    /// This base version only captures the selection; being virtual, it can be overridden by
    /// derived states to save it.
    /// </summary>
    protected virtual void OnSaveChangesClicked()
    {
        try
        {
            (string Iana, TimeZoneInfo Info) tz = timeZones[changeTimezone_Dropdown_AvailableTimezones.value];
            newTimezoneIANA = tz.Iana;
            newTimezone = tz.Info;
        }
        catch (Exception e)
        {
            string message = "Error while finding the selected TimeZone. " + e;
            _sm.Popup_ErrorMessagePopup.Display(message, 3f);
            Debug.LogError(message);
            _sm.Back();
            return;
        }

    }

    protected void OnUpdatedSuccess()
    {
        AppManager.SetLoadingScreen(false);
        // The user keeps the IANA id string, not the TimeZoneInfo.
        _sm.AuthManager.User.TimeZoneId = newTimezoneIANA;
        _sm.Back();
    }
}
