/*
 * Declares the handler signature for events that carry GameVisualEventArgs from a sender.
 */
namespace SuperTowerDefense.Components
{
    public delegate void GameVisualEventHandler(object sender, GameVisualEventArgs e);
}
