/*
 * Shows a stored image in a RawImage with a progress bar over it. SetIcon waits briefly, then
 * starts a storage download whose progress fills the bar. On success the saved file is loaded into
 * a texture; on a failed download or an unloadable file the storage manager's default icon is used
 * instead. In both cases the aspect-ratio fitter is matched to the texture and the optional
 * callback fires once and is then cleared. Disabling the object stops any running download
 * coroutine.
 */
using Desktop;
using System;
using System.Threading.Tasks;
using Aldalix;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
	public class DownloadImageProgressBar : MonoBehaviour
	{
		public Texture CurrentTexture { get { return Icon.texture; } }

		[SerializeField] AspectRatioFitter arf;
		[SerializeField] RawImage Icon;
		[SerializeField] Image LoadingBarFill;
		[SerializeField] GameObject LoadingBar;

		/// <summary>
		/// One-shot callback, cleared after it is invoked on success or failure.
		/// </summary>
		Action<Texture> _onDownloading;

		private void OnDisable()
		{
			StopAllCoroutines();
		}

		public async void SetIcon(string sourceFilePath, string destinationFilePath, string fileName, Action<Texture> onDownloading = null)
		{
			// After the 10 ms wait the object may have been disabled, and Unity cannot start a
			// coroutine on an inactive object, hence the check.
			await Task.Delay(10);

			if (!gameObject.activeInHierarchy) return;

			ClearIcon();

			LoadingBar.SetActive(true);

			_onDownloading = onDownloading;

			// Stops any earlier download so its late result cannot replace the new icon.
			StopAllCoroutines();
			StartCoroutine(GetStorageManager().Download(sourceFilePath, destinationFilePath, fileName, DownloadSuccess, DownloadFailure, Downloading));
		}

		public void ShowLoading(float progress)
		{
			LoadingBar.SetActive(true);
			LoadingBarFill.fillAmount = progress;
		}

		public void SetDefaultIcon()
		{
			LoadingBar.SetActive(false);

			Icon.texture = GetStorageManager().DefaultIcon;
			// Aspect is width over height; e.g. a 200x100 texture gives 2.
			arf.aspectRatio = (float)Icon.texture.width / (float)Icon.texture.height;
		}

		public void SetTexture(Texture texture)
		{
			LoadingBar.SetActive(false);

			Icon.texture = texture;
			arf.aspectRatio = (float)Icon.texture.width / (float)Icon.texture.height;
		}

		public void ClearIcon()
		{
			// A plain white texture stands in while the download runs.
			Icon.texture = Texture2D.whiteTexture;
		}

		void DownloadSuccess(string filePath)
		{
			GetTexture(filePath);
		}

		void GetTexture(string filePath)
		{
			StartCoroutine(SystemUtility.LoadTextureFromFileNonReadable(filePath, OnTextureGot));
		}

		void OnTextureGot(Texture2D texture)
		{
			// A missing texture falls back to the default icon, so the aspect division has a
			// texture to use.
			if (!texture)
			{
				texture = GetStorageManager().DefaultIcon;
			}

			Icon.texture = texture;
			arf.aspectRatio = (float)texture.width / (float)texture.height;

			LoadingBar.SetActive(false);

			_onDownloading?.Invoke(Icon.texture);
			_onDownloading = null;
		}

		void DownloadFailure(string error)
		{
			Icon.texture = GetStorageManager().DefaultIcon;
			arf.aspectRatio = (float)Icon.texture.width / (float)Icon.texture.height;

			LoadingBar.SetActive(false);

			_onDownloading?.Invoke(Icon.texture);
			_onDownloading = null;
		}

		void Downloading(string fileName, float progress)
		{
			LoadingBarFill.fillAmount = progress;
		}

		StorageManager GetStorageManager()
		{
			return AppManager.instance.isDesktop
				? DesktopStateMachine.Instance.StorageManager
				: AppStateMachine.Instance.StorageManager;
		}
	}
}
