/*
 * A step of the app's state machine whose Enter and UpdateLogic only defer to the base State and
 * whose Validate always reports true. Every other override and handler here, from Display and Exit
 * to the download, button and project callbacks, has an empty body, so entering, updating or
 * leaving this state changes no UI or data of its own.
 */
using UnityEngine;
using UnityEngine.Events;
using TMPro;
using Aldalix;
using NativeGalleryNamespace;
using Cysharp.Threading.Tasks;
using UnityEngine.UI;
using Aldalix.FiniteStateMachine;

public class CustomerNameYourProjectState : State
{
    private App.AppStateMachine _sm;

    private App.Project project;
    private App.Product product;

    Texture2D productIconTexture;

    /// <summary>
    /// Passes the state's name to the base and keeps the machine under its app-specific type.
    /// </summary>
    public CustomerNameYourProjectState(App.AppStateMachine stateMachine) : base("CustomerNameYourProjectState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();
    }

    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }

    public override void Exit()
    {
    }

    public override bool Validate()
    {
        return true;
    }

    public override void Display()
    {
    }

    public override void Clear()
    {
    }

    protected void OnGetProductSuccess(App.Product product)
    {
    }

    void OnGetProductFailure(string error)
    {
    }

    void DownloadProductIconFile()
    {
    }

    void GetTexture(string filePath)
    {
    }

    void OnTextureGot(Texture2D texture)
    {
    }

    void DownloadSuccess(string filePath)
    {
    }

    void DownloadFailure(string error)
    {
    }

    void Downloading(string fileName, float progress)
    {
    }

    void OnButtonBackClicked()
    {
    }

    void OnButtonNextClicked()
    {
    }

    void CreateProject()
    {
    }

    void OnAddedProjectSuccess()
    {
    }
}
