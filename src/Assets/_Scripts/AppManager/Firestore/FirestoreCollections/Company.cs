/*
 * Maps a company's Firestore document to properties and gives new objects their defaults: every
 * project call-to-action is allowed, request-quote is the default one, and late activity is set to
 * 24 hours. The two settings enums are read and written through a custom converter type.
 */
using System.Linq;
using Firebase.Firestore;

namespace App
{
    [FirestoreData]

    public class Company : FirestoreCollection
    {
        public Company() {}
        public Company(string id) : base(id) {
            this.Id = id;
        }
        
        [FirestoreProperty]
        public string Name { get; set; }
        
        [FirestoreProperty]
        public LogoIcon Icon { get; set; }

        [FirestoreProperty]
        public bool ShowCalls { get; set; }

        [FirestoreProperty]
        public bool IsCallSummaryEnabled { get; set; }

        /// <summary>
        /// This is a bitwise OR of every ProjectCTA value, so all flags start set; if the enum held
        /// 1, 2 and 4, the default would be 7.
        /// </summary>
        [FirestoreProperty]
        public int AllowedProjectOverviewCta { get; set; } = ((ProjectCTA[]) System.Enum.GetValues(typeof(ProjectCTA))).Cast<int>().Aggregate(0, (acc, v) => acc | v);
        [FirestoreProperty]
        public int DefaultProjectOverviewCta { get; set; } = (int)ProjectCTA.RequestQuote;

        [FirestoreProperty(ConverterType = typeof(FirestoreEnumNameConverter<AutoLogoutSettings>))]
        public AutoLogoutSettings AutoLogoutTime { get; set; }

        [FirestoreProperty(ConverterType = typeof(FirestoreEnumNameConverter<LateActivitySettings>))]
        public LateActivitySettings ActivityLateTime { get; set; } = LateActivitySettings.Hours24;
    }
}
