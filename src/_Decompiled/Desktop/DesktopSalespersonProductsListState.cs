/*
 * Shows the salesperson product list, filled with every product whose CompanyId matches the
 * signed-in user's company. Failure of the fetch and the back button both call Back, and Exit
 * detaches the button listener Enter added.
 */
using App;
using System.Collections.Generic;
using UnityEngine;
using Aldalix.FiniteStateMachine;

namespace Desktop {

public class DesktopSalespersonProductsListState : State
{
	private DesktopStateMachine _sm;

	public DesktopSalespersonProductsListState(DesktopStateMachine stateMachine)
		: base("DesktopSalespersonProductsListState", stateMachine)
	{
		_sm = stateMachine;
	}

	public override void Enter()
	{
		base.Enter();
		_sm.SideMenu.ShowMenu(true);
		// Empties rows from an earlier visit while the fetch runs.
		_sm.SalespersonViewsProductsList_Scroller_Controller.SetList(null);
		_sm.SalespersonViewsProductsList_Canvas.enabled = true;
		_sm.SalespersonViewsProductsList_Button_Back.onClick.AddListener(OnButtonBackClicked);
		Product product = new Product();
		AppManager.SetLoadingScreen(enable: true, null, 0f);
		_sm.StartCoroutine(product.GetAllWithTask(delegate(List<Product> products)
		{
			AppManager.SetLoadingScreen(enable: false, null, 0f);
			_sm.SalespersonViewsProductsList_Scroller_Controller.SetList(products);
		}, delegate
		{
			_sm.Back();
		}, _sm.AuthManager.User.CompanyId, "CompanyId"));
	}

	public override void Exit()
	{
		base.Exit();
		_sm.SalespersonViewsProductsList_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
		_sm.SalespersonViewsProductsList_Canvas.enabled = false;
	}

	public override bool Validate()
	{
		return true;
	}

	private void OnButtonBackClicked()
	{
		_sm.Back();
	}
}
}
