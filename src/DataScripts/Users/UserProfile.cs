/*
 * Firestore record that ties a profile to a company and a user, with no Id, Timestamp or
 * IsArchived. UserType and UserRole are written through FirestoreEnumNameConverter.
 */
using Firebase.Firestore;

namespace App
{
    [FirestoreData]
    public class UserProfile
    {
        [FirestoreProperty]
        public string CompanyId { get; set; }
        [FirestoreProperty]
        public string ProfileId { get; set; }
        [FirestoreProperty]
        public string AssociatedUserId { get; set; }
        [FirestoreProperty(ConverterType = typeof(FirestoreEnumNameConverter<User.UserTypes>))]
        public User.UserTypes UserType { get; set; }
        [FirestoreProperty(ConverterType = typeof(FirestoreEnumNameConverter<User.UserRoles>))]
        public User.UserRoles UserRole { get; set; }
    }
}
