/*
 * Lists the products of the signed-in user's company. Enter empties the scroller, shows the canvas
 * and a loading screen, then starts a coroutine that fetches the Products whose CompanyId field
 * matches the user's. Success stores the list, hides the loading screen and calls Display, while
 * an error sends the machine back. Display fills the scroller and toggles the no-products label,
 * and Exit empties and hides everything.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;
using Aldalix;
using EnhancedUI.EnhancedScroller;
using DG.Tweening;
using Aldalix.FiniteStateMachine;

public class CustomerProductsListState : State
{
    private App.AppStateMachine _sm;

    List<App.Product> products = new List<App.Product>();

    public CustomerProductsListState(App.AppStateMachine stateMachine) : base("CustomerProductsListState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        // Emptied first so rows from an earlier visit don't show while the new fetch is pending.
        _sm.CustomerViewsProductsList_Scroller_Controller.SetList(null);
        _sm.CustomerViewsProductsList_Canvas.enabled = true;

        _sm.CustomerViewsProductsList_Button_Back.onClick.AddListener(OnButtonBackClicked);

        // Get products of the user's company
        App.AppManager.SetLoadingScreen(true);
        App.Product product = new App.Product();
        _sm.StartCoroutine(
            product.GetAllWithTask<App.Product>
            (
                (products) =>
                {
                    // The lambda's parameter shadows the field, so this. is needed to keep the
                    // result.
                    this.products = products;
                    App.AppManager.SetLoadingScreen(false);
                    Display();
                },
                (error) => {
                    _sm.Back();
                },
                _sm.AuthManager.User.CompanyId, "CompanyId"
            )
        );
        

    }

    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }

    public override void Exit()
    {
        base.Exit();

        _sm.CustomerViewsProductsList_Scroller_Controller.SetList(null);
        _sm.CustomerViewsProductsList_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.CustomerViewsProductsList_Canvas.enabled = false;
    }

    public override bool Validate()
    {
        return true;
    }

    public override void Display()
    {
        base.Display();

        _sm.CustomerViewsProductsList_Scroller_Controller.SetList(products);
        // The label shows for a null or empty result: 0 products gives true and hides nothing, 3
        // products gives false and hides it.
        _sm.CustomerViewsProductsList_Label_NoProductsAvailable.gameObject.SetActive(
            products == null || products.Count == 0
        );
    }

    public override void Clear()
    {
        base.Clear();
    }

    void OnButtonBackClicked()
    {
        _sm.Back();
    }
}
