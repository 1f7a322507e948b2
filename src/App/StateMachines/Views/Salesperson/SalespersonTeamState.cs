/*
 * Shows a team summary screen with two counters: the number of salesperson users in the company,
 * and the number of company projects the signed-in user contributes to. Enter resets both counters
 * to "0", raises the loading screen, wires the two navigation buttons and starts both fetches.
 * Each fetch's success callback fills one counter. The loading screen is lowered only by the
 * callback given to WaitAllInParallel, and a failure in either fetch stops the state machine's
 * coroutines and goes back.
 */
using Cysharp.Threading.Tasks;
using Aldalix;
using Aldalix.FiniteStateMachine;
using System.Linq;
using System.Collections.Generic;
using System;
using UnityEngine.UI;

namespace App
{
    public class SalespersonTeamState : SalespersonMainState
    {
        private AppStateMachine _sm;

        public SalespersonTeamState(AppStateMachine stateMachine) : base("SalespersonTeamState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            AppManager.SetLoadingScreen(true);

            // Counters are reset before fetching so that values from a previous visit are not
            // shown while the new data loads.
            _sm.SalespersonViewsTeam_TeamCounter.text = "0";
            _sm.SalespersonViewsTeam_ProjectCounter.text = "0";
            
            _sm.SalespersonViewsTeam_Canvas.enabled = true;
            _sm.SalespersonViewsMain_Canvas_TeamSelected.enabled = true;

            _sm.SalespersonViewsTeam_ProjectButton.onClick.AddListener(OnProjectButtonClicked);
            _sm.SalespersonViewsTeam_TeamListButton.onClick.AddListener(OnTeamListButtonClicked);
        
            GetAllRequiredData();
        }

        public override void Exit()
        {
            // The UniTaskUtility run started for _sm in GetAllRequiredData is stopped first,
            // before the base class and UI teardown.
            UniTaskUtility.StopRun(_sm);
            base.Exit();

            _sm.SalespersonViewsTeam_Canvas.enabled = false;
            _sm.SalespersonViewsMain_Canvas_TeamSelected.enabled = false;

            _sm.SalespersonViewsTeam_ProjectButton.onClick.RemoveListener(OnProjectButtonClicked);
            _sm.SalespersonViewsTeam_TeamListButton.onClick.RemoveListener(OnTeamListButtonClicked);
        }

        public override bool Validate()
        {
            return true;
        }

        private void OnProjectButtonClicked()
        {
            _sm.ChangeState(_sm.salespersonProjectsState);
        }

        private void OnTeamListButtonClicked()
        {
            _sm.ChangeState(_sm.salespersonTeamListState);
        }

        private void GetAllRequiredData()
        {
            UniTaskUtility.AddToList(
                new User().GetAllWithTask<User>(
                    OnGotMembersSuccess,
                    OnGotFailure,
                    new Dictionary<string, string>()
                    {
                        { nameof(User.UserType), System.Enum.GetName(typeof(User.UserTypes), User.UserTypes.Salesperson) },
                        { nameof(User.CompanyId), _sm.AuthManager.User.CompanyId }
                    }));

            UniTaskUtility.AddToList(
                new Project().GetAllWithTask<Project>(
                    OnGetAllProjectsSuccess,
                    OnGotFailure,
                    new Dictionary<string, string>()
                    {
                    { nameof(Project.CompanyId), _sm.AuthManager.User.CompanyId }
                    }));

            // Both tasks are registered in the list first. WaitAllInParallel then runs them
            // against _sm and is given OnGotAllFilesSuccess, and Forget discards the returned task
            // so Enter does not wait on it.
            UniTaskUtility.WaitAllInParallel(_sm, OnGotAllFilesSuccess).Forget();
        }

        private void OnGotMembersSuccess(List<User> users)
        {
            _sm.SalespersonViewsTeam_TeamCounter.text = users == null ? "0" : users.Count.ToString();
        }

        private void OnGetAllProjectsSuccess(List<Project> projects)
        {
            // Only projects whose Contributors include the current user's Id are counted; for
            // example, 5 company projects with the user in 2 of them shows "2".
            _sm.SalespersonViewsTeam_ProjectCounter.text = projects == null ? "0" : projects.Where(p => p.Contributors.Contains(_sm.AuthManager.User.Id)).ToList().Count.ToString();
        }
        
        private void OnGotAllFilesSuccess()
        {
            AppManager.SetLoadingScreen(false);
        }

        private void OnGotFailure(string error)
        {
            // Both fetches share this handler, so a failure in either one stops the state
            // machine's coroutines before stepping back.
            _sm.StopAllCoroutines();
            _sm.Back();
        }
    }
}
