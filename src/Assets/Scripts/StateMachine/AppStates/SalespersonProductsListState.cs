/*
 * Shows the salesperson a scrolling list of their company's products: Enter clears the list, shows
 * the canvas, and fetches all products whose CompanyId matches the signed-in user's company,
 * filling the scroller when the fetch returns. A failed fetch leaves the state through Back, as
 * does the back button.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Aldalix.FiniteStateMachine;
using Google;
using System.Collections.Generic;

namespace App
{

    public class SalespersonProductsListState : State
    {
        AppStateMachine _sm;

        public SalespersonProductsListState(AppStateMachine stateMachine) : base(
            "SalespersonProductsListState",  // state name
            stateMachine                       // State Machine
        )
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            // Clearing first keeps a previous visit's products from showing while the new fetch
            // runs.
            _sm.SalespersonViewsProductsList_Scroller_Controller.SetList(null);
            _sm.SalespersonViewsProductsList_Canvas.enabled = true;
            _sm.SalespersonViewsProductsList_Button_Back.onClick.AddListener(OnButtonBackClicked);
            // The no-products label starts hidden on each entry.
            _sm.SalespersonViewsProductsList_Label_NoProductsAvailable.gameObject.SetActive(false);

            var product = new Product();
            AppManager.SetLoadingScreen(true);
            _sm.StartCoroutine(product.GetAllWithTask<Product>((List<Product> products)=>{
                AppManager.SetLoadingScreen(false);                
                _sm.SalespersonViewsProductsList_Scroller_Controller.SetList(products);                
            }, (error)=>{
                _sm.Back();
            }, _sm.AuthManager.User.CompanyId, whereKeyName: "CompanyId"));
        }

        public override void Exit()
        {
            base.Exit();

            _sm.SalespersonViewsProductsList_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.SalespersonViewsProductsList_Canvas.enabled = false;
        }

        /// <summary>
        /// The state needs no parameters, so any entry is accepted.
        /// </summary>
        public override bool Validate()
        {
            return true;
        }

        void OnButtonBackClicked()
        {
            _sm.Back();
        }

    }

}
