/*
 * Switches a TMP_InputField between two password display modes. Start caches the field, sets its
 * mask character, hooks up the optional button and applies the current mode. The button and
 * ResetShowPassword flip or clear ShowPassword and call Display. Display applies the matching
 * content type, icon colour and label font, size and spacing, then rebuilds the label mesh.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(TMP_InputField))]
public class InputFieldExtra : MonoBehaviour
{    			  
	/// <summary>
	/// Copied to the field's asterisk character once in Start, so changing it later has no effect.
	/// </summary>
	public char asterixChar = 'c';

	public TMP_Text ShowPasswordLabel;

	public Button ShowPasswordButton;
	public Image ShowPasswordButtonIcon;
	public Color ShowPasswordButtonIconActiveColor;
	public Color ShowPasswordButtonIconInactiveColor;	
	
	public TMP_FontAsset ShowPasswordFontActive;
	public TMP_FontAsset ShowPasswordFontInactive;
	public int ShowPasswordFontMaxSizeActive=93;
	public int ShowPasswordFontMaxSizeInactive=45;
	public int ShowPasswordFontCharSpacingActive;
	public int ShowPasswordFontCharSpacingInactive=40;
	public TMP_InputField.ContentType ShowPasswordContentTypeActive;
	public TMP_InputField.ContentType ShowPasswordContentTypeInactive;

	TMP_InputField inputField;
	/// <summary>
	/// Starts false, so the inactive settings are applied first.
	/// </summary>
	bool ShowPassword;

	void Start()
    {
		inputField = this.GetComponent<TMP_InputField>();
		inputField.asteriskChar = asterixChar;

		if (ShowPasswordButton)
			ShowPasswordButton.onClick.AddListener(OnShowPasswordButtonClicked);

		Display();
    }	

	public void ResetShowPassword()
	{
		ShowPassword = false;
		Display();
	}

	void OnShowPasswordButtonClicked()
	{  
		ShowPassword = !ShowPassword;		
		Display();         
		
	} 

	void Display()
	{
		if (ShowPassword)
		{
			if (ShowPasswordButtonIcon)
				ShowPasswordButtonIcon.color = ShowPasswordButtonIconActiveColor;

			// inputField is assigned in Start, so ResetShowPassword must not be called before
			// Start has run.
			inputField.contentType = ShowPasswordContentTypeActive;

			if (ShowPasswordLabel)
				ShowPasswordLabel.font = ShowPasswordFontActive;
			
			if (ShowPasswordLabel)
				ShowPasswordLabel.fontSizeMax = ShowPasswordFontMaxSizeActive;
			
			if (ShowPasswordLabel)
				ShowPasswordLabel.characterSpacing = ShowPasswordFontCharSpacingActive;
		}
		else
		{
			if (ShowPasswordButtonIcon)
				ShowPasswordButtonIcon.color = ShowPasswordButtonIconInactiveColor;

			inputField.contentType = ShowPasswordContentTypeInactive;			

			if (ShowPasswordLabel)
				ShowPasswordLabel.font = ShowPasswordFontInactive;

			if (ShowPasswordLabel)
				ShowPasswordLabel.fontSizeMax = ShowPasswordFontMaxSizeInactive;

			if (ShowPasswordLabel)
				ShowPasswordLabel.characterSpacing = ShowPasswordFontCharSpacingInactive;
		}		

		// Regenerates the label mesh right away so the new font, size and spacing show in this
		// frame.
		if (ShowPasswordLabel)
			ShowPasswordLabel.ForceMeshUpdate();
	}	
}
