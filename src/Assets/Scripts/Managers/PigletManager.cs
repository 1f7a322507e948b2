/*
 * Runs Piglet glTF imports one step per frame. DownloadGltf creates an import task for a URI,
 * attaches the completion and exception callbacks and queues it, and Update advances every queued
 * task until it finishes.
 */
using System;
using System.Collections.Generic;
using Piglet;
using UnityEngine;

namespace App
{
    public class PigletManager : AppComponent
    {
        private readonly List<GltfImportTask> _importTasks = new List<GltfImportTask>();

        private void Update()
        {
            // Piglet imports run a step per frame
            _importTasks.RemoveAll(task => !task.MoveNext());
        }

        public void DownloadGltf(string uri, Action<GameObject> onCompleted, Action<Exception> onException)
        {
            var importTask = RuntimeGltfImporter.GetImportTask(uri);
            importTask.OnCompleted = onCompleted;
            importTask.OnException = onException;

            // The first step runs on the next Update, not here.
            _importTasks.Add(importTask);
        }
    }
}
