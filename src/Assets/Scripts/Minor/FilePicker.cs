/*
 * A Unity UI component that lets the user pick a file through FilePickerUtility, stores the chosen
 * name and bytes, and shows them with a name label and an optional image preview. Picks start from
 * the upload button or UploadFile and come back through LoadFileSuccess or LoadFileFailure, which
 * re-raise them as UnityEvents. SetData sets a value without raising any event. Display switches
 * between the empty and selected panels and owns the preview texture it builds. UploadFileButton
 * is used without a null check, so it must be assigned.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Aldalix;

namespace App
{
	public class FilePicker : AppComponent
	{
		public UnityEvent<string, byte[]> OnFileChanged = new UnityEvent<string, byte[]>();
		public UnityEvent OnFileEdit = new UnityEvent();
		public UnityEvent OnFileDeleted = new UnityEvent();
		public UnityEvent OnDeleteFileUploadedButtonClicked = new UnityEvent();

		public UnityEvent<string, byte[]> OnFileLoadedSuccessfully = new UnityEvent<string, byte[]>();
		public UnityEvent<string> OnFileLoadedFailure = new UnityEvent<string>();

		public FilePickerTypes FilePickerType;

		public string[] fileExtensionFilters;
		public string[] fileTypesAndroid_MIMES;
		public string[] fileTypesIOS_UTIS;

		public Button DeleteFileUploadedButton;
		public Button EditFileButton;
		public Button UploadFileButton;

		public RawImage FileImage;
		public TMP_Text FileNameLabel;

		public GameObject Panel_NoValueSelected;
		public GameObject Panel_ValueSelected;

		public bool AskBeforeDelete;

		string fileName;
		byte[] file;
		AspectRatioFitter fileImageAspectRatioFitter;
		/// <summary>
		/// Preview texture created by Display, destroyed before the next one is made so repeated
		/// picks do not keep old textures alive.
		/// </summary>
		Texture2D _ownedFileTexture;
		/// <summary>
		/// Longest side of the preview in pixels.
		/// </summary>
		const int FileImageMaxSize = 2048; // PERFORMANCE: downscale big camera images before displaying

		void Awake()
		{
			base.Awake();

			if ((bool)FileImage)
			{
				fileImageAspectRatioFitter = FileImage.GetComponent<AspectRatioFitter>();
			}
		}

		void OnEnable()
		{
			if ((bool)DeleteFileUploadedButton)
			{
				DeleteFileUploadedButton.onClick.AddListener(DeleteFileUploadedButtonClicked);
			}

			if ((bool)EditFileButton)
			{
				EditFileButton.onClick.AddListener(EditFileButtonClicked);
			}

			UploadFileButton.onClick.AddListener(UploadFileButtonClicked);
		}

		void OnDisable()
		{
			if ((bool)DeleteFileUploadedButton)
			{
				DeleteFileUploadedButton.onClick.RemoveListener(DeleteFileUploadedButtonClicked);
			}

			if ((bool)EditFileButton)
			{
				EditFileButton.onClick.RemoveListener(EditFileButtonClicked);
			}
			
			UploadFileButton.onClick.RemoveListener(UploadFileButtonClicked);

			if ((bool)FileImage)
			{
				// Only detaches the preview; _ownedFileTexture is kept and Display destroys it
				// later.
				FileImage.texture = null;
			}
		}

		public void SetData(string fileName, byte[] file)
		{
			this.fileName = fileName;
			this.file = file;

			Display();
		}

		/// <summary>
		/// Raises OnFileChanged with nulls, then OnFileDeleted, then refreshes the view to the
		/// empty panel.
		/// </summary>
		public void DeleteUploadedFile()
		{
			fileName = null;
			file = null;

			OnFileChanged.Invoke(fileName, file);
			OnFileDeleted.Invoke();

			Display();
		}

		void Display()
		{
			// A null array shows the empty panel and leaves the label and image as they were.
			if (file == null)
			{
				if ((bool)Panel_NoValueSelected)
				{
					Panel_NoValueSelected.SetActive(true);
				}
				if ((bool)Panel_ValueSelected)
				{
					Panel_ValueSelected.SetActive(false);
				}
			}
			else
			{
				if ((bool)Panel_NoValueSelected)
				{
					Panel_NoValueSelected.SetActive(false);
				}
				if ((bool)Panel_ValueSelected)
				{
					Panel_ValueSelected.SetActive(true);
				}

				if ((bool)FileNameLabel)
				{
					FileNameLabel.text = fileName != null ? fileName : "";
				}

				if ((bool)FileImage)
				{
					// free previous decoded texture if we owned it
					if ((bool)_ownedFileTexture)
					{
						Destroy(_ownedFileTexture);
						_ownedFileTexture = null;
					}

					if (file != null && file.Length > 0)
					{
						// PERFORMANCE: decode, downscale and upload at a capped resolution so image
						// pickers don't allocate full camera textures
						Texture2D decoded = new Texture2D(2, 2, TextureFormat.RGBA32, false);
						// LoadImage resizes the 2x2 placeholder to the decoded image's real size.
						ImageConversion.LoadImage(decoded, file, true);

						int w = decoded.width, h = decoded.height;
						// Scale never exceeds 1, so small images keep their size; a 4000x3000
						// image gives 2048/4000 = 0.512 and a 2048x1536 preview.
						float scale = Mathf.Min(1f, FileImageMaxSize / (float)Mathf.Max(w, h));
						// The floor of 1 keeps each side at least one pixel for very thin images.
						int targetW = Mathf.Max(1, Mathf.RoundToInt(w * scale));
						int targetH = Mathf.Max(1, Mathf.RoundToInt(h * scale));

						// Blitting into a smaller render target does the resample on the GPU;
						// ReadPixels copies from the active render texture, so it is set here and
						// restored afterwards.
						RenderTexture temporaryRenderTexture = RenderTexture.GetTemporary(targetW, targetH, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
						Graphics.Blit(decoded, temporaryRenderTexture);

						RenderTexture previousRenderTexture = RenderTexture.active;
						RenderTexture.active = temporaryRenderTexture;
						Texture2D downscaledTexture = new Texture2D(targetW, targetH, TextureFormat.RGB24, false);
						downscaledTexture.ReadPixels(new Rect(0, 0, targetW, targetH), 0, 0);
						// Passing true as the second argument to Apply uploads the pixels and then
						// drops the CPU copy.
						downscaledTexture.Apply(false, true);

						RenderTexture.active = previousRenderTexture;
						RenderTexture.ReleaseTemporary(temporaryRenderTexture);

						Destroy(decoded);

						FileImage.texture = downscaledTexture;
						this._ownedFileTexture = downscaledTexture;

						if ((bool)fileImageAspectRatioFitter && downscaledTexture)
						{
							// Aspect comes from the preview, so 2048x1536 gives about 1.333.
							fileImageAspectRatioFitter.aspectRatio = (float)downscaledTexture.width / (float)downscaledTexture.height;
						}
					}
					else
					{
						// An empty array still counts as selected but shows no image.
						FileImage.texture = null;
					}
					
				}
			}
		}

		void UploadFileButtonClicked()
		{
			UploadFile();
		}

		public void UploadFile()
		{
			switch (FilePickerType)
			{
				case FilePickerTypes.Image:
					FilePickerUtility.LoadFileImage(LoadFileSuccess, LoadFileFailure);
					break;

				case FilePickerTypes.Video:
					FilePickerUtility.LoadFileVideo(LoadFileSuccess, LoadFileFailure);
					break;

				case FilePickerTypes.Extension:
					{
						FilePickerUtility.LoadFileWithExtensions(fileExtensionFilters, LoadFileSuccess, LoadFileFailure);
						break;
					}

				case FilePickerTypes.FileType:
					FilePickerUtility.LoadFile(fileTypesAndroid_MIMES, LoadFileSuccess, LoadFileFailure);
					break;
			}
		}

		void EditFileButtonClicked()
		{
			OnFileEdit.Invoke();
		}

		void DeleteFileUploadedButtonClicked()
		{
			// With AskBeforeDelete set, only the event fires and the value stays until something
			// calls DeleteUploadedFile.
			if(AskBeforeDelete)
			{
				OnDeleteFileUploadedButtonClicked?.Invoke();
			}
			else
			{
				DeleteUploadedFile();
			}
		}

		void LoadFileSuccess(string fileName, byte[] file)
		{
			// Spaces become underscores before any event sees the name, so "my photo.png" becomes
			// "my_photo.png".
			fileName = fileName.Replace(" ", "_");

			// Fires on every successful pick, while OnFileChanged fires only when the array
			// reference or the name differs from the stored value; that comparison runs before the
			// fields are overwritten.
			OnFileLoadedSuccessfully.Invoke(fileName, file);

			if (this.file != file || this.fileName != fileName)
			{
				OnFileChanged.Invoke(fileName, file);
			}

			this.fileName = fileName;
			this.file = file;

			Display();
		}

		/// <summary>
		/// Errors are only forwarded; the stored value and the view stay unchanged.
		/// </summary>
		void LoadFileFailure(string error)
		{
			OnFileLoadedFailure.Invoke(error);
		}
	}
}
