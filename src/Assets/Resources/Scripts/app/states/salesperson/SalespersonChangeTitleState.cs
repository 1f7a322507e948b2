/*
 * Runs the screen where a salesperson edits their job title. Enter shows the canvas, adds the
 * back, save and input listeners, and prefills the field, while Exit hides the canvas and removes
 * the same listeners. Each edit re-runs Display. Save trims the text, skips the write when the
 * title is unchanged, and otherwise sends a JobTitle update and goes back once its callback runs.
 */
using System;
using UnityEngine;
using Aldalix;
using Aldalix.FiniteStateMachine;
using UpDebug = UnityEngine.Debug;

namespace App
{
    public class SalespersonChangeTitleState : State
    {
        private AppStateMachine _sm;

        public SalespersonChangeTitleState(AppStateMachine stateMachine) : base("SalespersonChangeTitleState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            _sm.SalespersonViewsChangeTitle_Canvas.enabled = true;

            _sm.SalespersonViewsChangeTitle_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonViewsChangeTitle_Button_SaveChanges.onClick.AddListener(OnSaveChangesClicked);
            _sm.SalespersonViewsChangeTitle_Input_Title.onValueChanged.AddListener(OnTitleInputChanged);

            _sm.SalespersonViewsChangeTitle_Input_Title.text = _sm.AuthManager.User.JobTitleOrDefault;

            Display();
        }

        public override void Exit()
        {
            base.Exit();

            _sm.SalespersonViewsChangeTitle_Canvas.enabled = false;

            // Removing the listeners added in Enter matters: without it, re-entering this state
            // would add each handler again, so one click would run it twice.
            _sm.SalespersonViewsChangeTitle_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.SalespersonViewsChangeTitle_Button_SaveChanges.onClick.RemoveListener(OnSaveChangesClicked);
            _sm.SalespersonViewsChangeTitle_Input_Title.onValueChanged.RemoveListener(OnTitleInputChanged);
        }

        public override bool Validate()
        {
            return true;
        }

        public override void Display()
        {
            base.Display();

            // Enables Save only for a non-blank title: "   " trims to "", which counts as blank
            // and disables the button.
            bool interactable = !string.IsNullOrWhiteSpace(_sm.SalespersonViewsChangeTitle_Input_Title.text.Trim());
            _sm.SalespersonViewsChangeTitle_Button_SaveChanges.interactable = interactable;
        }

        private void OnButtonBackClicked()
        {
            _sm.Back();
        }

        private void OnSaveChangesClicked()
        {
            string newTitle = _sm.SalespersonViewsChangeTitle_Input_Title.text.Trim();


            // The comparison uses the trimmed text, so "Rep " against a stored "Rep" counts as
            // unchanged and returns with no update.
            if (newTitle.Equals(_sm.AuthManager.User.JobTitle))
            {
                _sm.Back();
                return;
            }

            _sm.AuthManager.User.UpdatePropertiesFromDb(new System.Collections.Generic.Dictionary<string, object>()
            {
                {"JobTitle", newTitle},
            },
                () =>
                {
                    // The local title is set only inside the completion callback.
                    _sm.AuthManager.User.JobTitle = newTitle;
                    _sm.Back();
                });
        }

        private void OnTitleInputChanged(string value)
        {
            Display();
        }
    }
}
