/*
 * Saves Activity documents through the app's own data classes and reads them back inside a started
 * app. One test reads a document by id and runs a company-filtered, descending, two-item query;
 * the other checks that looking up an unknown id reaches the error callback instead of the result
 * callback. FrameLoop pumps frames so that queued saves and the started coroutines finish before
 * the asserts run.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace App.Tests
{
    // The app's data classes on the Firestore stand-in, as the screens save and query them.
    public class FirestoreTests
    {
        [Fact]
        public void SavedDocumentsComeBackByIdAndThroughAQuery()
        {
            var sm = TestData.Start<AppStateMachine>("mobile");
            // Three of the four activities belong to c1, and each is saved one frame after the
            // previous one; the descending query with limit 2 should therefore return the last two
            // c1 saves, third and then second.
            foreach (var (name, company) in new[] { ("first", "c1"), ("other", "c2"), ("second", "c1"), ("third", "c1") })
            {
                new Activity { Name = name, CompanyId = company }.AddOrUpdateDb();
                FrameLoop.RunFrames(1);
            }
            var saved = new Activity { Name = "kept", CompanyId = "c3" };
            saved.AddOrUpdateDb();
            FrameLoop.RunUntilIdle();

            Activity byId = null;
            // An Activity that carries only the saved Id serves as the lookup key, and byId is set
            // only when the coroutine delivers its result.
            sm.StartCoroutine(new Activity { Id = saved.Id }.GetWithTask<Activity>(a => byId = a));
            List<Activity> latest = null;
            sm.StartCoroutine(new Activity().GetAllWithTask<Activity>(list => latest = list, null,
                new Dictionary<string, string> { ["CompanyId"] = "c1" }, null, orderByDescending: true, limit: 2));
            FrameLoop.RunUntilIdle();

            Assert.Equal("kept", byId.Name);
            Assert.Equal(new[] { "third", "second" }, latest.ConvertAll(a => a.Name));
        }

        [Fact]
        public void AMissingDocumentReachesTheFailureCallback()
        {
            var sm = TestData.Start<AppStateMachine>("mobile");
            string error = null;
            Activity found = null;
            // With maxRetries set to 1, the lookup of an unknown id is expected to end within
            // RunUntilIdle by setting error and leaving found null.
            sm.StartCoroutine(new Activity { Id = "no-such-id" }.GetWithTask<Activity>(a => found = a, e => error = e, maxRetries: 1));
            FrameLoop.RunUntilIdle();

            Assert.Null(found);
            Assert.NotNull(error);
        }
    }
}
