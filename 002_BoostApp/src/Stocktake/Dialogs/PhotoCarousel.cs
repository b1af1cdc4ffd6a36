namespace Boost.App.Stocktake.Dialogs
{
    /// <summary>
    /// Pure state for browsing an item's photos: which one is current and how
    /// it is described. Kept free of UI so the boundary behaviour — wrapping at
    /// either end, and tolerating a photo with no file — can be checked quickly.
    /// </summary>
    public sealed class PhotoCarousel
    {
        public const string UnavailableText = "This photo is not available.";

        private readonly IReadOnlyList<ItemPhotoData> _photos;

        public PhotoCarousel(IReadOnlyList<ItemPhotoData> photos, int startIndex = 0)
        {
            if (photos.Count == 0)
            {
                throw new ArgumentException("At least one photo is required.", nameof(photos));
            }

            _photos = photos;
            // An out-of-range start moves to the nearest end, so 9 with three photos opens the
            // third. The empty check above keeps the upper bound at zero or more.
            Index = Math.Clamp(startIndex, 0, photos.Count - 1);
        }

        public int Index { get; private set; }

        public ItemPhotoData Current => _photos[Index];

        /// <summary>True when the user can move past the current photo.</summary>
        public bool HasMultiple => _photos.Count > 1;

        public bool CurrentIsAvailable => !string.IsNullOrWhiteSpace(Current.Url);

        public string PositionText => $"{Index + 1} of {_photos.Count}";

        public string Caption
        {
            get
            {
                var when = Current.UploadedAt == default ? string.Empty : StocktakeNoteText.FormatTime(Current.UploadedAt);
                return string.IsNullOrWhiteSpace(Current.UploadedByName)
                    ? when
                    : $"{Current.UploadedByName}, {when}";
            }
        }

        public void MoveNext() => Index = (Index + 1) % _photos.Count;

        /// <summary>
        /// Adding the count keeps the left side non-negative, because C# remainder takes the
        /// dividend's sign: with five photos, going back from 0 gives (0 - 1 + 5) % 5 = 4.
        /// </summary>
        public void MovePrevious() => Index = (Index - 1 + _photos.Count) % _photos.Count;
    }
}
