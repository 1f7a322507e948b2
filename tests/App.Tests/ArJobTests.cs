/*
 * Drives the app's mobile scene end to end through console lines, screen taps and direct presses,
 * then checks the result both on screen and in the stored Firestore collections. Each test first
 * builds a signed-in company admin with Admin. NewProject must come after Admin because the
 * product takes its CompanyId from the signed-in user. NewProject stores a product and its model
 * file, creates the project through the UI and reads it back by name. ClickRow and All run the
 * frame loop until idle themselves, so queued coroutines and screen changes have finished before
 * the caller asserts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Player;
using UnityEngine;
using Xunit;

namespace App.Tests
{
    // AR: a company admin registered through the console makes a project through the salesperson's screens
    // (its product is made with the project's data classes) and then measures, takes photos and visualises the model in AR.
    public class ArJobTests
    {
        /// <summary>
        /// Feeds the lines in order to the same machine, so a later line can rely on the screen an
        /// earlier one opened.
        /// </summary>
        static void Run(AppStateMachine sm, params string[] lines)
        {
            foreach (var line in lines) PlayerConsole.Run(line, sm);
        }

        /// <summary>
        /// The invariant culture keeps a dot as the decimal separator, so a coordinate such as
        /// 540.5 parses the same on any machine. It always targets AppStateMachine.Instance, not a
        /// passed machine.
        /// </summary>
        static void Tap(float x, float y) => PlayerConsole.Run(FormattableString.Invariant($"tap {x} {y}"), AppStateMachine.Instance);

        // Every cell is named CellViewPrefab(Clone), so the console cannot name a row: press the button or toggle of the shown row.
        static void ClickRow(int index, string name)
        {
            // Single throws unless exactly one cell matches. The cell must carry this data index,
            // be active and sit under an enabled Canvas, which drops pooled cells and those of
            // hidden screens.
            var cell = UnityEngine.Object.FindObjectsOfType<EnhancedUI.EnhancedScroller.EnhancedScrollerCellView>()
                .Single(c => c.dataIndex == index && c.gameObject.activeInHierarchy && c.GetComponentInParent<Canvas>().enabled);
            // A toggle with the name wins; a button is searched only when no such toggle exists,
            // and First throws if neither is found.
            var toggle = cell.GetComponentsInChildren<UnityEngine.UI.Toggle>().FirstOrDefault(t => t.name == name);
            if (toggle != null) toggle.Press();
            else cell.GetComponentsInChildren<UnityEngine.UI.Button>().First(b => b.name == name).Press();
            FrameLoop.RunUntilIdle();
        }

        /// <summary>
        /// Searches the whole loaded scene and takes the first active text object with this name.
        /// </summary>
        static string Label(string name) => UnityEngine.Object.FindObjectsOfType<TMPro.TMP_Text>().First(t => t.name == name && t.gameObject.activeInHierarchy).text;
        /// <summary>
        /// Looks only at the popup's active children.
        /// </summary>
        static string Label(Component popup, string name) => popup.GetComponentsInChildren<TMPro.TMP_Text>().First(t => t.name == name).text;

        /// <summary>
        /// Reads one collection filtered by a single field equal to a value. The coroutine runs on
        /// the app's machine and its callback fills found, so found is still null if the query
        /// never called back before the loop went idle.
        /// </summary>
        static List<T> All<T>(string field, string value) where T : FirestoreCollection, new()
        {
            List<T> found = null;
            var sm = AppStateMachine.Instance;
            sm.StartCoroutine(new T().GetAllWithTask<T>(list => found = list, null, new Dictionary<string, string> { { field, value } }));
            FrameLoop.RunUntilIdle();
            return found;
        }

        // A company admin: registers, follows the emailed verification link, gives the personal information, skips invites.
        static AppStateMachine Admin(string email)
        {
            // Every message logged during registration is collected, because the verification link
            // is read only from the log.
            var printed = "";
            var log = Debug.LogHandler;
            // The old handler is restored in finally, so logging comes back even if a click
            // throws.
            Debug.LogHandler = (type, message) => printed += message + "\n";
            var sm = TestData.StartSignedOut<AppStateMachine>("mobile");
            try
            {
                Run(sm, "click homeState_Button_Register", "type SalespersonRegister_InputField_Email " + email,
                    "type SalespersonRegister_InputField_Password secret123", "type SalespersonRegister_InputField_PasswordConfirm secret123",
                    "click SalespersonRegister_Toggle_Agreement", "click SalespersonRegister_Button_Register");
            }
            finally { Debug.LogHandler = log; }
            // The pattern takes the first https URL containing mode=verifyEmail; \S+ stops at
            // whitespace, so the trailing newline is not part of the link.
            Firebase.Auth.FirebaseAuth.FollowLink(Regex.Match(printed, @"https://\S+mode=verifyEmail\S+").Value);
            Run(sm, "click bothUserViewsEmailVerification_Button_Proceed",
                "type SalespersonRegisterInformation_InputField_Firstname Jay", "type SalespersonRegisterInformation_InputField_Lastname Three",
                "type SalespersonRegisterInformation_InputField_Phone 5551234567", "type SalespersonRegisterInformation_InputField_CompanyName ArCo",
                "click SalespersonRegisterInformation_Button_Continue", "click SalespersonViewsSendInvites_Button_SkipForNow");
            // Registration counts as done only when the machine ends on the salesperson home
            // state.
            Assert.Same(sm.salespersonHomeState, sm.GetCurrentState());
            return sm;
        }

        // A one-triangle glTF model with its buffer embedded.
        static byte[] TinyGltf()
        {
            // Nine floats of 4 bytes give 36 bytes for three vertex positions, and three ushorts
            // of 2 bytes give 6 bytes of indices: 42 in all, split by the two buffer views at
            // offset 36.
            var data = new byte[42];
            Buffer.BlockCopy(new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, 0, data, 0, 36);
            Buffer.BlockCopy(new ushort[] { 0, 1, 2 }, 0, data, 36, 6);
            // Single quotes become double quotes through Replace. In glTF, componentType 5126 is
            // float and 5123 is unsigned short, matching the two arrays above. min and max bound
            // the vertices (0,0,0), (1,0,0) and (0,1,0).
            return System.Text.Encoding.UTF8.GetBytes(("{'asset':{'version':'2.0'},'scene':0,'scenes':[{'nodes':[0]}],'nodes':[{'mesh':0,'name':'Chair'}]," +
                "'meshes':[{'primitives':[{'attributes':{'POSITION':0},'indices':1}]}]," +
                "'buffers':[{'byteLength':42,'uri':'data:application/octet-stream;base64," + Convert.ToBase64String(data) + "'}]," +
                "'bufferViews':[{'buffer':0,'byteOffset':0,'byteLength':36},{'buffer':0,'byteOffset':36,'byteLength':6}]," +
                "'accessors':[{'bufferView':0,'componentType':5126,'count':3,'type':'VEC3','min':[0,0,0],'max':[1,1,0]}," +
                "{'bufferView':1,'componentType':5123,'count':3,'type':'SCALAR'}]}").Replace('\'', '"'));
        }

        // The company's product (one required measurement, a glTF model) made with the project's data classes, then a project
        // made through the salesperson's screens: Projects, Create new project, the product, its name, its call to action, no one added.
        static Project NewProject(AppStateMachine sm, string productName, string projectName)
        {
            var product = new Product { Name = productName, CompanyId = sm.AuthManager.User.CompanyId };
            product.RequiredMeasurements.Add(new ProductMeasurement("Width") { Description = "Measure the width" });
            // The product is saved and the loop settled before the model is built from product.Id.
            product.AddOrUpdateDb();
            FrameLoop.RunUntilIdle();
            var model = new ProductModel("chair.gltf", product.CompanyId, product.Id, TinyGltf()) { ModelName = "Chair" };
            product.Models.Add(model);
            // Uploads the model's bytes to storage; the product is saved again afterwards so its
            // Models list is stored too.
            sm.StartCoroutine(sm.StorageManager.Upload(model.File, model.GetFirebaseStoragePath(), model.FileDisplayName));
            product.AddOrUpdateDb();
            FrameLoop.RunUntilIdle();

            Run(sm, "click SalespersonViewsMain_Button_Projects", "click SalespersonViewsProjects_Button_CreateNewProject");
            // Picks the product in the list row with data index 1.
            ClickRow(1, "Button");
            // The contributors screen's Skip is pressed twice before the overview opens.
            Run(sm, "type NameYourProject_InputField_ProjectName " + projectName, "click NameYourProject_Button_Next", "click SalespersonProjectSetCta_NextButton",
                "click SalespersonProjectContributors_Button_Skip", "click SalespersonProjectContributors_Button_Skip");
            Assert.Equal(projectName, Label("SalespersonProjectOverviewNew_Label_ProjectName"));
            // Single fails if two projects of this company share the name.
            return All<Project>("CompanyId", product.CompanyId).Single(p => p.Name == projectName);
        }

        [Fact]
        public void MeasuresTheProjectsWidthInAr()
        {
            // Each test registers its own email because all tests of one run share a single data
            // folder.
            var sm = Admin("ar-m7@example.com");
            var project = NewProject(sm, "Window", "Living room");

            Run(sm, "click SalespersonProjectOverviewNew_Button_Measurements", "click MeasureButton");
            Assert.Same(sm.howToMeasureState, sm.GetCurrentState());
            Run(sm, "click ProjectHowToMeasure_Button_StartMeasure");
            Assert.Same(sm.ARSingleMeasurementState, sm.GetCurrentState());
            Run(sm, "click closeButtons0");
            // Two taps at the same height, 160 pixels apart, come before the measurement popup is
            // checked.
            Tap(540, 600);
            Tap(700, 600);
            // Expects two decimals and " in." at the end, e.g. "12.34 in.".
            Assert.Matches(@"^\d+\.\d\d in\.$", Label(sm.CustomerViewsMeasurementAR_Popup_Measurement, "SubtitleLabel"));
            Run(sm, "click CustomerViewsMeasurementAR_Popup_Measurement/ConfirmButtonDesign2", "click photoButton",
                "click CustomerViewsMeasurementAR_TakeMeasurementPopup/ConfirmButtonDesign2");

            Assert.Same(sm.projectMeasurementsState, sm.GetCurrentState());
            // The project must hold exactly one measurement, for the single required Width.
            var width = All<Project>("CompanyId", project.CompanyId).Single(p => p.Id == project.Id).Measurements.Single();
            Assert.True(width.Value > 0 && width.MeasurementPhoto != null);
            // The list shows the stored value with F2 and " in" without the final dot, e.g. 12.34
            // becomes "12.34 in".
            Assert.Equal(width.Value.ToString("F2") + " in", Label("MeasurementValue"));
        }

        [Fact]
        public void QuickMeasurementScreenshotIsSharedAndExported()
        {
            var sm = Admin("ar-m8@example.com");
            // No AR overlay names are on screen before AR opens; the same check after Back shows
            // they leave with it.
            Assert.DoesNotContain("CustomerViewsMeasurementAR_", PlayerConsole.Screen(sm));
            Run(sm, "click SalespersonViewsHome_Button_Measure");
            Assert.Same(sm.ARInstantMeasurementState, sm.GetCurrentState());
            Assert.All(new[] { "Back", "TakeScreenshot" }, b => Assert.Contains("button CustomerViewsMeasurementAR_Button_" + b, PlayerConsole.Screen(sm)));
            Tap(540, 600);
            // This second tap lies 300 pixels straight above the first.
            Tap(540, 300);
            Assert.Matches(@"^\d+\.\d\d in\.$", Label(sm.CustomerViewsMeasurementAR_Popup_InstantMeasure, "SubtitleLabel"));

            Run(sm, "click CustomerViewsMeasurementAR_Popup_InstantMeasure/ConfirmButtonDesign2", "click CustomerViewsMeasurementAR_Button_TakeScreenshot",
                "type Popup_Screenshot/InputField_FileName kitchen", "click Popup_Screenshot/ShareButton",
                "click CustomerViewsMeasurementAR_Button_TakeScreenshot", "type Popup_Screenshot/InputField_FileName kitchen-export", "click Popup_Screenshot/SaveButton");

            // The shared file's name is the typed name with ".jpg" appended; Save instead writes
            // it under exports in persistent data.
            Assert.Contains(All<SharedFile>("OwnerId", sm.AuthManager.User.Id), f => f.GenericFile.FileDisplayName == "kitchen.jpg");
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "exports", "kitchen-export.jpg")));
            Run(sm, "click CustomerViewsMeasurementAR_Button_Back"); // the AR overlays leave with the AR main panel
            Assert.DoesNotContain("CustomerViewsMeasurementAR_", PlayerConsole.Screen(sm));
        }

        [Fact]
        public void PhotosAreTakenUploadedShownAndDeleted()
        {
            var sm = Admin("ar-m9@example.com");
            var project = NewProject(sm, "Door", "Hall");
            var png = Path.Combine(Application.persistentDataPath, "garden.png");
            // These bytes are the gallery image that the file line below hands to the upload.
            File.WriteAllBytes(png, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));

            Run(sm, "click SalespersonProjectOverviewNew_Button_Photos", "click ProjectPhotos_Button_AddPhoto", "click ProjectPhotos_Button_TakePhoto",
                "click CustomerViewsMeasurementAR_Button_PhotoButton");
            // The preview image must sit inside the screenshot preview popup, not elsewhere on the
            // canvas.
            var preview = sm.CustomerViewsMeasurementAR_Canvas_Panel_ScreenshotPreview.GetComponentInChildren<UnityEngine.UI.RawImage>(); // in its popup
            Assert.True(preview.texture != null && preview.GetComponentInParent<ConfirmationPopup>() == sm.CustomerViewsMeasurementAR_Popup_ScreenshotPreview);
            Run(sm, "click CustomerViewsMeasurementAR_Popup_ScreenshotPreview/ConfirmButtonDesign2");
            Assert.Same(sm.projectPhotosState, sm.GetCurrentState());
            // The file line names the picked path before the gallery upload is pressed.
            Run(sm, "click ProjectPhotos_Button_AddPhoto", "file " + png, "click ProjectPhotos_Button_UploadFromGallery");
            // Two photos: the one from the AR camera and the gallery upload.
            Assert.Equal(2, All<Project>("CompanyId", project.CompanyId).Single(p => p.Id == project.Id).Photos.Count);

            ClickRow(1, "buttonMain");
            Run(sm, "click infoButtons0");
            Assert.Same(sm.photoInfoState, sm.GetCurrentState());
            // The photo's file name starts with the project's name, here Hall.
            Assert.StartsWith("Hall_photo_", Label("ProjectPhotoInfo_Label_FileName"));
            Assert.Equal("Jay Three", Label("ProjectPhotoInfo_Label_Creator"));

            Run(sm, "click ProjectPhotoInfo_Button_Back");
            ClickRow(0, "buttonMain");
            Run(sm, "click deleteButtons0");
            Run(sm, "click Popup_ConfirmationPopup_Title_ColorsReverted/ConfirmButtonDesign2");
            // After the delete, one photo is left and it still carries the project-name prefix.
            Assert.StartsWith("Hall_photo_", All<Project>("CompanyId", project.CompanyId).Single(p => p.Id == project.Id).Photos.Single().FileDisplayName);
        }

        [Fact]
        public void PreferredModelIsPlacedOnTheFloorInAr()
        {
            var sm = Admin("ar-m10@example.com");
            var project = NewProject(sm, "Chair", "Patio");

            Run(sm, "click SalespersonProjectOverviewNew_Button_Models");
            // Marks the model row with data index 1 as the preferred one.
            ClickRow(1, "selectToggle");
            Run(sm, "click ProjectModels_Button_Select");
            Assert.Equal("Chair", Label("SalespersonProjectOverviewNew_Label_ModelName"));
            Assert.Equal("Chair", All<Project>("CompanyId", project.CompanyId).Single(p => p.Id == project.Id).PreferredModel.ModelName);

            Run(sm, "click SalespersonProjectOverviewNew_Button_VisualButton");
            var model = sm.aRProjectVisualizationState.selectedModel.ModelObject;
            // y is checked to 3 decimals, so the model stands on the floor; z puts it 1 to 5 units
            // ahead.
            Assert.Equal(0f, model.transform.position.y, 3);
            Assert.InRange(model.transform.position.z, 1f, 5f);
            Tap(540, 960);
            Tap(540, 960);
            // After the two taps the take-photo button must be shown.
            Assert.True(sm.bothUserViewsTakePhoto_Button.gameObject.activeSelf);
            var (position, rotation) = (model.transform.position, model.transform.rotation);
            // Both the position and the rotation must change.
            Run(sm, "drag 540 960 740 800", "twist 540 960 45"); // unlocked, the model moves and turns
            Assert.NotEqual(position, model.transform.position);
            Assert.NotEqual(rotation, model.transform.rotation);
            Run(sm, "click bothUserViewsTakePhoto_Button", "type Popup_Screenshot/InputField_FileName patio", "click Popup_Screenshot/ShareButton");
            Assert.Contains(All<SharedFile>("OwnerId", sm.AuthManager.User.Id), f => f.GenericFile.FileDisplayName == "patio.jpg");
        }
    }
}
