/*
 * Runs the customer's main navigation screen as a state of the app state machine. Entering shows
 * its canvas, wires four buttons that each switch the machine to another customer state, and
 * subscribes to message-count changes that drive a counter badge. Exit undoes each of these steps,
 * so the two methods must stay paired and list the same handlers.
 */
using App;
using TMPro;
using Aldalix;
using Aldalix.FiniteStateMachine;

public class CustomerMainState : State
{
    private AppStateMachine _sm;

    public CustomerMainState(string name, AppStateMachine stateMachine) : base(name, stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        _sm.CustomerViewsMain_Canvas.enabled = true;
        // Handlers are passed as method groups so the matching RemoveListener calls in Exit detach
        // them; a lambda added here would stay attached.
        _sm.CustomerViewsMain_Button_Home.onClick.AddListener(OnButtonHomeClicked);
        _sm.CustomerViewsMain_Button_Projects.onClick.AddListener(OnButtonProjectsClicked);
        _sm.CustomerViewsMain_Button_Chat.onClick.AddListener(OnButtonChatClicked);
        _sm.CustomerViewsMain_Button_Files.onClick.AddListener(OnButtonFilesClicked);
        MessageListener.Instance.StartListenMessageChanges(UpdateMessageCounter);
    }

    public override void Exit()
    {
        base.Exit();

        _sm.CustomerViewsMain_Canvas.enabled = false;
        _sm.CustomerViewsMain_Button_Home.onClick.RemoveListener(OnButtonHomeClicked);
        _sm.CustomerViewsMain_Button_Projects.onClick.RemoveListener(OnButtonProjectsClicked);
        _sm.CustomerViewsMain_Button_Chat.onClick.RemoveListener(OnButtonChatClicked);
        _sm.CustomerViewsMain_Button_Files.onClick.RemoveListener(OnButtonFilesClicked);
        MessageListener.Instance.StopListenMessageChanges();
    }

    private void OnButtonHomeClicked()
    {
        _sm.ChangeState(_sm.customerHomeState);
    }

    private void OnButtonProjectsClicked()
    {
        _sm.ChangeState(_sm.customerProjectsState);
    }

    private void OnButtonChatClicked()
    {
        _sm.ChangeState(_sm.customerChatListState);
    }    

    private void OnButtonFilesClicked()
    {
        _sm.ChangeState(_sm.customerFilesState);
    }

    private void UpdateMessageCounter(int count)
    {
        // The badge's parent object is hidden when the count is zero or negative.
        _sm.CustomerViewsMain_Label_MessagesCounter.transform.parent.gameObject.SetActive(count > 0);
        // Caps the label text: a count of 150 shows "+99", while 99 shows "99".
        string counter = count > 99 ? "+99" : count.ToString();
        _sm.CustomerViewsMain_Label_MessagesCounter.text = counter;
    }
}
