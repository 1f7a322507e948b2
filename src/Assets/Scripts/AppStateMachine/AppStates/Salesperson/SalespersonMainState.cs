using TMPro;
using UnityEngine;

public class SalespersonMainState : Aldalix.FiniteStateMachine.State
{
    private App.AppStateMachine _sm;

    public SalespersonMainState(string name, App.AppStateMachine stateMachine) : base(name, stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        _sm.SalespersonViewsMain_Canvas.enabled = true;

        _sm.SalespersonViewsMain_Button_Home.onClick.AddListener(OnButtonHomeClicked);
        _sm.SalespersonViewsMain_Button_Projects.onClick.AddListener(OnButtonProjectsClicked);
        _sm.SalespersonViewsMain_Button_Clients.onClick.AddListener(OnButtonClientsClicked);
        _sm.SalespersonViewsMain_Button_Chat.onClick.AddListener(OnButtonChatClicked);
        _sm.SalespersonViewsMain_Button_Team.onClick.AddListener(OnButtonTeamClicked);

        App.MessageListener.Instance.StartListenMessageChanges(UpdateMessageCounter);
    }

    public override void Exit()
    {
        base.Exit();

        _sm.SalespersonViewsMain_Canvas.enabled = false;

        _sm.SalespersonViewsMain_Button_Home.onClick.RemoveListener(OnButtonHomeClicked);
        _sm.SalespersonViewsMain_Button_Projects.onClick.RemoveListener(OnButtonProjectsClicked);
        _sm.SalespersonViewsMain_Button_Clients.onClick.RemoveListener(OnButtonClientsClicked);
        _sm.SalespersonViewsMain_Button_Chat.onClick.RemoveListener(OnButtonChatClicked);
        _sm.SalespersonViewsMain_Button_Team.onClick.RemoveListener(OnButtonTeamClicked);

        App.MessageListener.Instance.StopListenMessageChanges();
    }

    private void OnButtonHomeClicked()
    {
        _sm.ChangeState(_sm.salespersonHomeState);
    }

    private void OnButtonProjectsClicked()
    {
        _sm.ChangeState(_sm.salespersonProjectsState);
    }
    private void OnButtonChatClicked()
    {
        _sm.ChangeState(_sm.salespersonChatListState);
    }

    private void OnButtonClientsClicked()
    {
        _sm.ChangeState(_sm.salespersonClientsState);
    }

    private void OnButtonTeamClicked()
    {
        _sm.ChangeState(_sm.salespersonTeamListState);
    }

    private void UpdateMessageCounter(int count)
    {
        _sm.SalespersonViewsMain_Label_MessagesCounter.transform.parent.gameObject.SetActive(count > 0);
        string countText = count > 99 ? "+99" : count.ToString();
        _sm.SalespersonViewsMain_Label_MessagesCounter.text = countText;
    }
}
