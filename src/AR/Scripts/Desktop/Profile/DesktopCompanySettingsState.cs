/*
 * Shows the company-wide settings overview for the signed-in user's company and links each row to
 * its own settings state. Enter blanks every label, registers six buttons and fetches the company.
 * The fetch callback then fills each label from the company's fields. If the company is missing or
 * the fetch fails, the state goes back.
 */
using System;
using App;
using UnityEngine;
using UnityEngine.UI;
using Aldalix;

namespace Desktop
{
    public class DesktopCompanySettingsState : Aldalix.FiniteStateMachine.State
    {
        private DesktopStateMachine _sm;
        /// <summary>
        /// Holds the fetched company; Clear resets it to null.
        /// </summary>
        private App.Company _company = new Company();

        public DesktopCompanySettingsState(DesktopStateMachine stateMachine) : base(
            "DesktopCompanySettingsState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            // The labels are blanked before fetching because FulfillProjectCtaLabel appends to its
            // label's existing text; without this, a second visit would add onto the first visit's
            // list.
            _sm.AdminCompanySettings_HomeCTA_Label.text = "";
            _sm.AdminCompanySettings_ProjectCTA_Label.text = "";
            _sm.AdminCompanySettings_AutoLogout_Label.text = "";
            _sm.AdminCompanySettings_CallSummary_Label.text = "";
            _sm.AdminCompanySettings_OverdueActivities_Label.text = "";

            _sm.AdminCompanySettings_Canvas.enabled = true;

            _sm.AdminCompanySettings_BackButton.onClick.AddListener(OnButtonBackClicked);
            _sm.AdminCompanySettings_HomeCTA_Button.onClick.AddListener(OnHomeCTAClicked);
            _sm.AdminCompanySettings_ProjectCTA_Button.onClick.AddListener(OnProjectDefaultCTAClicked);
            _sm.AdminCompanySettings_AutoLogout_Button.onClick.AddListener(OnLogOutClicked);
            _sm.AdminCompanySettings_OverdueActivities_Button.onClick.AddListener(OnOverdueActivitiesClicked);
            _sm.AdminCompanySettings_CallSummary_Button.onClick.AddListener(OnCallSummaryClicked);

            var companyId = _sm.AuthManager.User.CompanyId;
            var company = new App.Company(companyId);

            _sm.StartCoroutine(company.GetWithTask<Company>((company) =>
            {
                if (company == null)
                {
                    const string error = "Could not find company";
                    Debug.LogError(error);
                    _sm.Popup_ErrorMessagePopup.Display(error);
                    _sm.Back();
                    return;
                }

                _company = company;

                // The home CTA label depends only on ShowCalls: calls enabled gives "Schedule a
                // call", otherwise "Create new project".
                _sm.AdminCompanySettings_HomeCTA_Label.text = _company.ShowCalls ? "Schedule a call" : "Create new project";
                FulfillProjectCtaLabel();
                _sm.AdminCompanySettings_AutoLogout_Label.text = FulfillLogOutLabel();
                _sm.AdminCompanySettings_OverdueActivities_Label.text = FulfillOverdueLabel();
                // Call summary is shown as the words Enabled or Disabled.
                _sm.AdminCompanySettings_CallSummary_Label.text = _company.IsCallSummaryEnabled ? "Enabled" : "Disabled";
                AppManager.SetLoadingScreen(false); 
            }, OnFailure));
        }

        public override void Exit()
        {
            base.Exit();

            _sm.AdminCompanySettings_Canvas.enabled = false;

            _sm.AdminCompanySettings_BackButton.onClick.RemoveListener(OnButtonBackClicked);
            _sm.AdminCompanySettings_HomeCTA_Button.onClick.RemoveListener(OnHomeCTAClicked);
            _sm.AdminCompanySettings_ProjectCTA_Button.onClick.RemoveListener(OnProjectDefaultCTAClicked);
            _sm.AdminCompanySettings_AutoLogout_Button.onClick.RemoveListener(OnLogOutClicked);
            _sm.AdminCompanySettings_OverdueActivities_Button.onClick.RemoveListener(OnOverdueActivitiesClicked);
            _sm.AdminCompanySettings_CallSummary_Button.onClick.RemoveListener(OnCallSummaryClicked);
        }

        public override bool Validate()
        {
            return true;
        }

        public override void Clear()
        {
            base.Clear();
            _company = null;
        }

        private void FulfillProjectCtaLabel()
        {
            // AllowedProjectOverviewCta is read as a set of ProjectCTA bit flags.
            var ctaArray = (ProjectCTA)_company.AllowedProjectOverviewCta;
            
            // Enum.GetValues yields members in ascending value order, so the label always lists
            // them in that order. A zero-valued member never matches the test below.
            foreach (var cta in Enum.GetValues(typeof(ProjectCTA)))
            {
                if ((ctaArray & (ProjectCTA)cta) != 0)
                {
                    // A comma separator goes in only after the first match. For example, with
                    // flags 1 and 4 set, the label becomes the text of the first member, then ",
                    // ", then the text of the second.
                    if (!string.IsNullOrWhiteSpace(_sm.AdminCompanySettings_ProjectCTA_Label.text))
                        _sm.AdminCompanySettings_ProjectCTA_Label.text += ", ";

                    _sm.AdminCompanySettings_ProjectCTA_Label.text += ((ProjectCTA)cta).ToSpacedString();
                }
            }
        }

        private string FulfillLogOutLabel()
        {
            // Any AutoLogoutTime value not listed below gives an empty label.
            return _company.AutoLogoutTime switch
            {
                AutoLogoutSettings.Hour => "1 hr of inactivity",
                AutoLogoutSettings.Never => "Never",
                AutoLogoutSettings.Minutes15 => "15 min of inactivity",
                AutoLogoutSettings.Minutes30 => "30 min of inactivity",
                _ => ""
            };
        }

        private string FulfillOverdueLabel()
        {
            // Maps the overdue threshold to short text, such as "24 hr" for Hours24; unlisted
            // values give an empty label.
            return _company.ActivityLateTime switch
            {
                LateActivitySettings.Hours12 => "12 hr",
                LateActivitySettings.Hours24 => "24 hr",
                LateActivitySettings.Hours48 => "48 hr",
                LateActivitySettings.Hours72 => "72 hr",
                _ => ""
            };
        }

        private void OnButtonBackClicked()
        {
            _sm.Back();
        }

        private void OnHomeCTAClicked()
        {
            _sm.ChangeState(_sm.adminCompanyHomeCtaState);
        }

        private void OnProjectDefaultCTAClicked()
        {
            _sm.ChangeState(_sm.adminProjectOverviewCTASettings);
        }

        private void OnLogOutClicked()
        {
            _sm.ChangeState(_sm.adminAutoLogoutSettingsState);
        }

        private void OnOverdueActivitiesClicked()
        {
            _sm.ChangeState(_sm.adminOverdueActivitiesSettingsState);
        }

        private void OnCallSummaryClicked()
        {
            _sm.ChangeState(_sm.adminCallSummarySettingsState);
        }
        
        /// <summary>
        /// The error text is not shown; a failed fetch just returns to the previous state.
        /// </summary>
        private void OnFailure(string error)
        {
            _sm.Back();
        }
    }
}
