#pragma warning disable 1591

    
namespace Prirenix.Mobile.Droid {
    public partial class Resource {
        
        public partial class Style {
            
            /// <summary>
            /// Static constructor runs before any Style member is first read, so ids refresh before
            /// use.
            /// </summary>
            static Style() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }
            
            /// <summary>
            /// Private constructor keeps this id holder from being instantiated.
            /// </summary>
            private Style() {
            }
        }
    }
}
#pragma warning restore 1591
