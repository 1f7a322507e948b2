/*
 * Lists the products of the current user's company and offers back and add-product buttons. Enter
 * shows the panel with an empty list and a loading screen, then requests every product whose
 * CompanyId matches the user's. Success stores the list and calls Display, while failure returns
 * to the previous state. Exit hides the panel, removes the listeners Enter added and empties the
 * list again.
 */
using App;
using Aldalix.FiniteStateMachine;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine;

public class SalespersonAdminProductsState : State
{
    AppStateMachine _sm;
    /// <summary>
    /// Null until a fetch succeeds and again after Clear; Display treats null like an empty list.
    /// </summary>
    List<Product> products;

    public SalespersonAdminProductsState(AppStateMachine stateMachine) : base("SalespersonAdminProductsState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        AppManager.SetLoadingScreen(true);

        // The scroller is emptied first so products from an earlier visit are not shown while the
        // new fetch runs.
        _sm.AdminProductListScroller_Scroller_Controller.SetList(null);

        _sm.SalespersonViewsAdminProductsPanel_Canvas.enabled = true;
        _sm.SalespersonViewsAdminProductsPanel_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.SalespersonViewsAdminProductsPanel_Button_AddProduct.onClick.AddListener(OnButtonAddProductsClicked);

        Product product = new Product();
        // Arguments are the value, then the field name: products whose CompanyId equals the user's
        // CompanyId.
        _sm.StartCoroutine(
            product.GetAllWithTask(OnGetAllProductsSuccess, OnGetAllProductsFailure, _sm.AuthManager.User.CompanyId, "CompanyId")
        );
    }

    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }

    public override void Exit()
    {
        base.Exit();

        _sm.SalespersonViewsAdminProductsPanel_Canvas.enabled = false;
        // Removing the same handlers Enter added keeps repeated entries from stacking duplicate
        // click handlers.
        _sm.SalespersonViewsAdminProductsPanel_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.SalespersonViewsAdminProductsPanel_Button_AddProduct.onClick.RemoveListener(OnButtonAddProductsClicked);

        _sm.AdminProductListScroller_Scroller_Controller.SetList(null);
    }

    public override bool Validate()
    {
        return true;
    }

    private void OnButtonBackClicked()
    {
        _sm.Back();
    }

    private void OnButtonAddProductsClicked()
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
        _sm.Back();
    }

    public override void Display()
    {
        base.Display();

        _sm.AdminProductListScroller_Scroller_Controller.SetList(products);
        // The "none" label shows for both a null and an empty list, for example after Clear or for
        // a company with zero products.
        _sm.SalespersonViewsAdminProductsPanel_Label_None.gameObject.SetActive(products == null || products.Count == 0);
    }

    public override void Clear()
    {
        products = null;
        Display();
    }
}
