/*
 * Hands out favorites stores by kind. FavoritesFactory.Instance returns a new factory set to
 * Local, and GetNew returns LocalFavorites.Instance() or OnlineFavorites.Instance() for the
 * factory's current type. Every member of OnlineFavorites throws NotSupportedException.
 */
using System;
using System.Collections.Generic;

namespace CymeVia {

    /// <summary>
    /// A name and path pair marked [Serializable] for serializers that require the attribute.
    /// </summary>
    [Serializable]
    public class FavoriteItem
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }

    public class FavoritesFactory {

        public enum FavoritesType
        {
            /// <summary>
            /// Online is 0, so default(FavoritesType) is Online even though the constructor starts
            /// at Local.
            /// </summary>
            Online = 0,
            Local,
        };

        protected FavoritesType FType { get; set; }

        /// <summary>
        /// Private, so factories come only from Instance(), which creates a new one on every call.
        /// </summary>
        private FavoritesFactory()
        {
            FType = FavoritesType.Local;
        }

        public IFavoritesStore GetNew()
        {
            switch (FType)
            {
                case FavoritesType.Online:
                    return OnlineFavorites.Instance() ;
                case FavoritesType.Local:
                    return LocalFavorites.Instance();
            }
            // Reached only for a value outside the enum, for example (FavoritesType)5, and then
            // returns null.
            return null;
        }
        /// <summary>
        /// Stores the type on the factory, so later calls to GetNew() without arguments return the
        /// same kind.
        /// </summary>
        public IFavoritesStore GetNew(FavoritesType type)
        {
            FType = type;
            return GetNew();
        }

        public static FavoritesFactory Instance()
        {
            return new FavoritesFactory();
        }
    }

#region OnlineFavorites
    public class OnlineFavorites : IFavoritesStore
    {
        private OnlineFavorites()
        {

        }

        /// <summary>
        /// Each call creates a new OnlineFavorites rather than returning a shared one.
        /// </summary>
        public static OnlineFavorites Instance()
        {
            return new OnlineFavorites();
        }

        public bool HasBeenFavorited(Package p)
        {
            throw new NotSupportedException();
        }

        public void LoadFavorites()
        {
            throw new NotSupportedException();
        }
        public void SaveFavorites()
        {
            throw new NotSupportedException();
        }

        public void AddFavorite(Package p)
        {
            throw new NotSupportedException();
        }

        public void RemoveFavorite(Package p)
        {
            throw new NotSupportedException();
        }

        public void PurgeStaleFavorites(IEnumerable<string> existingList)
        {
            throw new NotSupportedException();
        }

        public void Refresh()
        {
            throw new NotSupportedException();
        }
    }
#endregion


}
