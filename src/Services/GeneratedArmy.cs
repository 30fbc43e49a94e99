/*
 * Plain data holder for a list of cards plus separately set point, figure and hero totals, a
 * validity flag and summary text; nothing here keeps the totals in step with Cards.
 */
using System.Collections.Generic;
using HeroscapeCardManager.Models;

namespace HeroscapeCardManager.Services
{
    public class GeneratedArmy
    {
        public List<CardData> Cards { get; set; } = new List<CardData>();
        public int TotalPoints { get; set; }
        public int TotalFigures { get; set; }
        public int HeroCount { get; set; }
        public bool IsValid { get; set; }
        public string Summary { get; set; } = "";
    }
}
