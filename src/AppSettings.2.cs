/*
 * Holds the selected printer name, label width and height, orientation and X/Y offsets in memory,
 * starting from 58 by 40 mm, landscape and zero offsets. The name setter turns null into an empty
 * string, and the numeric setters accept any value. Orientation is stored as text and read as an
 * enum through LabelOrientationEnum.
 */
using System;
using System.Printing;

namespace AllaVio
{
    public class AppSettings
    {
        private string _selectedPrinterName = string.Empty;
        private double _labelWidthMm = 58;
        private double _labelHeightMm = 40;
        private string _labelOrientationString = "Landscape";
        private double _labelOffsetXMm = 0;
        private double _labelOffsetYMm = 0;

        public string SelectedPrinterName
        {
            get => _selectedPrinterName;
            set => _selectedPrinterName = value ?? string.Empty;
        }

        public double LabelWidthMm
        {
            get => _labelWidthMm;
            set => _labelWidthMm = value;
        }

        public double LabelHeightMm
        {
            get => _labelHeightMm;
            set => _labelHeightMm = value;
        }

        public string LabelOrientationString
        {
            get => _labelOrientationString;
            set => _labelOrientationString = value;
        }

        public LabelOrientation LabelOrientationEnum
        {
            get
            {
                // Parsing goes by member name, so null or an unknown word reads back as Landscape
                // instead of throwing.
                if (Enum.TryParse<LabelOrientation>(_labelOrientationString, out var result))
                    return result;
                return LabelOrientation.Landscape;
            }
            set => _labelOrientationString = value.ToString();
        }

        public double LabelOffsetXMm
        {
            get => _labelOffsetXMm;
            set => _labelOffsetXMm = value;
        }

        public double LabelOffsetYMm
        {
            get => _labelOffsetYMm;
            set => _labelOffsetYMm = value;
        }
    }
}
