/*
 * Decodes received payloads into page objects. Page, subpage, index and subindex types are
 * registered beforehand. Parse picks a type from bytes 0 to 3 of the buffer, creates an instance
 * and lets it decode the buffer. When the toggle bit is enabled, every payload decodes as the
 * legacy page type until bit 7 of byte 0 is seen to change. That change raises ToggleBitDetected
 * once and switches parsing to the registered pages. A payload that matches nothing throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MelmeTec.Types;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.Components
{
  internal class PageParser
  {
    #region Fields and Properties

    /// <summary>
    /// These registries map keys to the types Parse instantiates. The Add methods throw on a key
    /// that is already present.
    /// </summary>
    private readonly Dictionary<byte, Type> validDataPages;
    private readonly Dictionary<ushort, Type> validIndexDataPages;
    private readonly Dictionary<uint, Type> validSubIndexDataPages;
    private readonly Dictionary<ushort, Type> validSubPages;
    private readonly List<byte> validSubPagedDataPages;

    /// <summary>
    /// Toggle state: toggleBit holds bit 7 of the first page seen, and toggleDetected latches once
    /// a later page differs from it.
    /// </summary>
    private bool useToggleBit;
    private Type legacyPageFormat;

    private bool hasReceivedFirstPage;
    private bool toggleDetected;
    private bool toggleBit;

    internal bool AllowManufacturerSpecificPages
    {
      get; set;
    }

    /// <summary>
    /// Initialised to an empty delegate so it can be raised without a null check.
    /// </summary>
    internal event Action ToggleBitDetected = () => { };

    #endregion

    #region Constructors

    internal PageParser()
    {
      validDataPages = new Dictionary<byte, Type>();
      validIndexDataPages = new Dictionary<ushort, Type>();
      validSubIndexDataPages = new Dictionary<uint, Type>();
      validSubPages = new Dictionary<ushort, Type>();
      validSubPagedDataPages = new List<byte>();
      AllowManufacturerSpecificPages = false;
    }

    #endregion

    #region Methods

    internal void AddPage(DataPage dataPage)
    {
      if (validDataPages.ContainsKey(dataPage.DataPageNumber))
        throw new Exception("Page number " + dataPage.DataPageNumber + " has already been added");

      validDataPages.Add(dataPage.DataPageNumber, dataPage.GetType());
    }

    internal void AddSubPagedDataPage(byte pageNumber)
    {
      if (validDataPages.ContainsKey(pageNumber))
        throw new Exception("Subpaged Data Page number has already been added");

      validSubPagedDataPages.Add(pageNumber);
    }

    internal void AddSubPage(byte dataPageNumber, SubPage subPage)
    {
      // The key combines the parent page number with the subpage number. It matches the keys Parse
      // builds from byte 0 with byte 2 or byte 3.
      var tempInt = BitManipulation.GetUshort(dataPageNumber, subPage.SubPageNumber);
      if (validSubPages.ContainsKey(tempInt))
        throw new Exception("Subpage Number has already been added");

      validSubPages.Add(tempInt, subPage.GetType());
    }

    internal void AddIndexPage(DataPage dataPage, byte index)
    {
      // Index pages are keyed by page number plus the index byte, which Parse takes from byte 1.
      var tempInt = BitManipulation.GetUshort(dataPage.DataPageNumber, index);
      if (validIndexDataPages.ContainsKey(tempInt))
        throw new Exception("Index Page Number has already been added");

      validIndexDataPages.Add(tempInt, dataPage.GetType());
    }

    internal void AddSubIndexPage(DataPage dataPage, byte index, byte subIndex)
    {
      // Keyed by page, index and subindex (bytes 0 to 2 in Parse), with the fourth byte fixed at
      // 0.
      var tempInt = BitManipulation.GetUint(dataPage.DataPageNumber, index, subIndex, 0);
      if (validSubIndexDataPages.ContainsKey(tempInt))
        throw new Exception("Sub Index Page Number has already been added");

      validSubIndexDataPages.Add(tempInt, dataPage.GetType());
    }

    internal void EnableToggleBit(DataPage legacyPage)
    {
      legacyPageFormat = legacyPage.GetType();

      useToggleBit = true;

      hasReceivedFirstPage = false;
      toggleDetected = false;
      toggleBit = false;
    }

    /// <summary>
    /// Restarts detection but keeps useToggleBit set, so parsing falls back to the legacy type
    /// until the bit is seen to change again.
    /// </summary>
    internal void ResetToggle()
    {
      hasReceivedFirstPage = false;
      toggleDetected = false;
    }

    internal DataPage Parse(byte[] rxBuffer)
    {
      // Example: a first payload with byte 0 = 0x80 records true. A next 0x80 keeps legacy
      // decoding. A 0x00 differs, so detection latches, the event fires, and this same payload is
      // already looked up among the registered pages.
      if (useToggleBit && !toggleDetected)
      {
        if (!hasReceivedFirstPage)
        {
          toggleBit = BitManipulation.GetBoolean(rxBuffer[0], 7);
          hasReceivedFirstPage = true;
        }
        else
        {
          if (toggleBit != BitManipulation.GetBoolean(rxBuffer[0], 7))
          {
            toggleDetected = true;
            ToggleBitDetected();
          }
        }
      }

      DataPage returnDataPage = null;

      var pageNumber = rxBuffer[0];
      var MSN = rxBuffer[1];
      var LSN = rxBuffer[2];
      var DSN = rxBuffer[3];

      // These keys are built from the raw byte 0, before bit 7 is cleared below.
      var dataAndSubPageString = BitManipulation.GetUshort(pageNumber, LSN);
      var dataAndDSNString = BitManipulation.GetUshort(pageNumber, DSN);
      var dataAndMSNString = BitManipulation.GetUshort(pageNumber, MSN);
      var dataAndIndexString = BitManipulation.GetUint(pageNumber, MSN, LSN, 0);

      if ((useToggleBit && toggleDetected) || !useToggleBit)
      {
        // Clearing bit 7 lets the subpaged, plain and manufacturer-specific lookups match the page
        // number without the toggle bit.
        if (useToggleBit)
          BitManipulation.SetBit(ref pageNumber, 7, false);

        // The most specific key is tried first: subindex, then index, then subpaged, then plain
        // pages.
        if (validSubIndexDataPages.ContainsKey(dataAndIndexString))
        {
          var dataType = validSubIndexDataPages[dataAndIndexString];
          returnDataPage = (DataPage)Activator.CreateInstance(dataType);
        }
        else if (validIndexDataPages.ContainsKey(dataAndMSNString))
        {
          var dataType = validIndexDataPages[dataAndMSNString];
          returnDataPage = (DataPage)Activator.CreateInstance(dataType);
        }
        else if (validSubPagedDataPages.Contains(pageNumber))
        {
          var returnDataPage1 = new SubPagedDataPage(pageNumber);

          // Byte 2 selects the first subpage and byte 3 the second. Each half is decoded only if
          // its subpage type is registered.
          if (validSubPages.ContainsKey(dataAndSubPageString) && validSubPages.ContainsKey(dataAndDSNString))
          {
            var SubType1 = validSubPages[dataAndSubPageString];
            var SubType2 = validSubPages[dataAndDSNString];

            returnDataPage1.SubPage1 = (SubPage)Activator.CreateInstance(SubType1);
            returnDataPage1.SubPage2 = (SubPage)Activator.CreateInstance(SubType2);
            returnDataPage1.Decode(rxBuffer);
          }
          else if (validSubPages.ContainsKey(dataAndSubPageString))
          {
            var SubType1 = validSubPages[dataAndSubPageString];
            returnDataPage1.SubPage1 = (SubPage)Activator.CreateInstance(SubType1);
            returnDataPage1.DecodeSubPage1(rxBuffer);
          }
          else if (validSubPages.ContainsKey(dataAndDSNString))
          {
            var SubType2 = validSubPages[dataAndDSNString];
            returnDataPage1.SubPage2 = (SubPage)Activator.CreateInstance(SubType2);
            returnDataPage1.DecodeSubPage2(rxBuffer);
          }
          else
          {
            // 255 in both subpage bytes is reported as no valid subpages rather than as undefined
            // numbers.
            if (LSN == 255 && DSN == 255)
            {
              throw new Exception("Received no valid subpages in page " + pageNumber);
            }

            throw new Exception("Received page " + pageNumber + " with undefined subpages " + LSN + " and " + DSN);
          }

          return returnDataPage1;
        }
        else if (validDataPages.ContainsKey(pageNumber))
        {
          var dataType = validDataPages[pageNumber];

          // Such types take a byte in their constructor. A throwaway instance built with 0 reports
          // which buffer position holds that byte, and the real page is then built from the value
          // found there.
          if (typeof(IConstructWithParameter).IsAssignableFrom(dataType))
          {
            var ctor1 = dataType.GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(byte) }, null);
            var tempObject1 = (IConstructWithParameter)ctor1.Invoke(new object[] { (byte)0 });
            var ctor = dataType.GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(byte) }, null);
            returnDataPage = (DataPage)ctor.Invoke(new object[] { rxBuffer[(int)tempObject1.GetRxBufferLocation()] });
          }
          else
            returnDataPage = (DataPage)Activator.CreateInstance(dataType);
        }
        else if (useToggleBit)
          returnDataPage = (DataPage)Activator.CreateInstance(legacyPageFormat);
        else if (AllowManufacturerSpecificPages &&
                 pageNumber >= DataPage.ManufacturerSpecificMin &&
                 pageNumber <= DataPage.ManufacturerSpecificMax)
        {
          // Only reached when the toggle bit is off, the flag is set and the number lies in the
          // manufacturer-specific range.
          returnDataPage = new ManufacturerSpecificPage(pageNumber);
        }
      }
      else
        returnDataPage = (DataPage)Activator.CreateInstance(legacyPageFormat);

      // Every page except subpaged ones is decoded here; subpaged pages return above after their
      // own decoding.
      if (returnDataPage != null)
      {
        returnDataPage.Decode(rxBuffer);
        return returnDataPage;
      }

      // Reached when no registry, legacy type or manufacturer range matched.
      throw new Exception("Received undefined data page " + pageNumber);
    }

    #endregion
  }
}
