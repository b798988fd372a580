namespace CymeVia
{
    /// <summary>
    /// A favourites store as MainGrid uses it: FavoritesFactory hands out one, and LocalFavorites
    /// and OnlineFavorites implement it.
    /// </summary>
    public interface IFavoritesStore
    {
        void LoadFavorites();

        bool HasBeenFavorited(Package p);

        void AddFavorite(Package p);

        void RemoveFavorite(Package p);
    }
}
