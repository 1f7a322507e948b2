/*
 * Lists the company's products in a scroller and offers a button to add a new one. Enter clears
 * the list, shows the panel, wires both buttons and starts an async fetch of all products for the
 * user's company. The success callback caches the list and calls Display, which fills the scroller
 * and shows the "none" label when the list is empty. Exit and Clear both leave the scroller empty.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using App;
using System.Collections.Generic;
using Aldalix.FiniteStateMachine;

namespace Desktop
{
    /// <summary>
    /// Handles all screen and data logic
    /// </summary>
    public class DesktopAdminProductsState : State
    {
        private DesktopStateMachine _sm;
        /// <summary>
        /// Last fetched list, shared between the success callback, Display and Clear; null means
        /// nothing is loaded.
        /// </summary>
        List<Product> products;
        public DesktopAdminProductsState(DesktopStateMachine stateMachine) : base("DesktopAdminProductsState", stateMachine) {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();
            AppManager.SetLoadingScreen(true);
            // Emptied before the fetch so items from an earlier visit do not show while loading.
            _sm.AdminProductListScroller_Scroller_Controller.SetList(null);
            _sm.SalespersonViewsAdminProductsPanel_Canvas.enabled = true;
            _sm.SalespersonViewsAdminProductsPanel_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonViewsAdminProductsPanel_Button_AddProduct.onClick.AddListener(OnButtonAddProductsClicked);
            
            Product product = new Product();
            // The user's company ID is passed to the fetch along with both callbacks.
            _sm.StartCoroutine(product.GetAllWithTask<Product>(OnGetAllProductsSuccess, OnGetAllProductsFailure, _sm.AuthManager.User.CompanyId));
        }

        public override void Exit()
        {
            base.Exit();
            _sm.SalespersonViewsAdminProductsPanel_Canvas.enabled = false;
            _sm.SalespersonViewsAdminProductsPanel_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.SalespersonViewsAdminProductsPanel_Button_AddProduct.onClick.RemoveListener(OnButtonAddProductsClicked);
            _sm.AdminProductListScroller_Scroller_Controller.SetList(null);
        }

        public override bool Validate()
        {
            return true;
        }
        
        void OnButtonBackClicked()
        {
            _sm.Back();
        }

        void OnButtonAddProductsClicked()
        {
            _sm.ChangeState(_sm.salespersonAdminAddEditProductsState);
        }

        void OnGetAllProductsSuccess(List<Product> products)
        {
            this.products = products;
            AppManager.SetLoadingScreen(false);
            Display();
        }

        void OnGetAllProductsFailure(string error)
        {
            AppManager.SetLoadingScreen(false);
            _sm.Back();
        }

        public override void Display()
        {
            base.Display();
            _sm.AdminProductListScroller_Scroller_Controller.SetList(products);
            // The label shows for both a null list and a list with zero items.
            _sm.SalespersonViewsAdminProductsPanel_Label_None.gameObject.SetActive(products == null || products.Count == 0);
        }

        public override void Clear()
        {
            // resetting cached data
            products = null;
            Display();
        }
    }
}
