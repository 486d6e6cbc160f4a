/*
 * Holds the static description of one buildable unit: its images, text, unit type, cost, targets
 * and combat numbers. The upgrade, repair and sale prices are derived from Cost with bit shifts,
 * so each one is computed from Cost whenever it is read rather than stored.
 */
namespace SuperTowerDefense.Components
{
    using System;

    public class BuildItem
    {
        #region Public Fields

        public string BaseImage { get; set; }
        public string Image { get; set; }
        public string BaseShadow { get; set; }
        public string ImageShadow { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public GameUnitType Type { get; set; }
        /// <summary>
        /// The base price, from which all three derived prices are computed.
        /// </summary>
        public int Cost { get; set; }

        /// <summary>
        /// About three quarters of Cost. Each half is truncated separately.
        /// </summary>
        public int UpgradeCost
        {
            // Cost 100 gives 50 + 25 = 75; Cost 7 gives 3 + 1 = 4 rather than 5.
            get { return (Cost >> 1) + (Cost >> 2); }
        }

        public int RepairCost
        {
            // Half of Cost, rounded down: Cost 100 gives 50 and Cost 7 gives 3.
            get { return Cost >> 1; }
        }

        public int SaleCost
        {
            // About five eighths of Cost: Cost 100 gives 50 + 12 = 62, because 100 >> 3 truncates
            // 12.5.
            get { return (Cost >> 1) + (Cost >> 3); }
        }

        public Targets Targets { get; set; }
        public double Damage { get; set; }
        public int Range { get; set; }
        public int BlastRadius { get; set; }
        public int Reload { get; set; }

        #endregion Public Fields

        #region Constructors

        /// <summary>
        /// Copies every argument into its property without checking it. desc becomes Description.
        /// </summary>
        public BuildItem(string baseImage, string image, string baseShadow,
            string imageShadow, string displayName, string desc,
            GameUnitType type, int cost, Targets targets, double damage,
            int range, int blastRadius, int reload)
        {
            BaseImage = baseImage;
            Image = image;
            BaseShadow = baseShadow;
            ImageShadow = imageShadow;
            DisplayName = displayName;
            Description = desc;
            Type = type;
            Cost = cost;
            Targets = targets;
            Damage = damage;
            Range = range;
            BlastRadius = blastRadius;
            Reload = reload;
        }

        #endregion Constructors
    }
}
