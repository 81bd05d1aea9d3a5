/*
 * Holds the attributes of one game entry on top of what GameContainer provides, and is marked
 * serializable. The three parent-link setters lower-case and trim any value they are given and
 * keep null as null.
 */
using System;
using Yarm.Model;

namespace Yarm.Model
{
    /// <summary>
    /// This class represents the <game> xml node type.
    /// </summary>
    [Serializable]
    class Game:GameContainer
    {
        bool isBios;
        string description;
        string manufacturer;
        int year;
        string cloneOf;
        string romOf;
        string sampleOf;

        public bool IsBios
        {
            get { return isBios; }
            set { isBios = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public string Manufacturer
        {
            get { return manufacturer; }
            set { manufacturer = value; }
        }

        public int Year
        {
            get { return year; }
            set { year = value; }
        }

        public string CloneOf
        {
            get { return cloneOf; }
            // For example, " PacMan " is stored as "pacman"; RomOf and SampleOf below use the same
            // rule.
            set { cloneOf = (value != null) ? value.ToLower().Trim() : null; }
        }

        public string RomOf
        {
            get { return romOf; }
            set { romOf = (value != null) ? value.ToLower().Trim() : null; }
        }

        public string SampleOf
        {
            get { return sampleOf; }
            set { sampleOf = (value != null) ? value.ToLower().Trim() : null; }
        }
    }
}
