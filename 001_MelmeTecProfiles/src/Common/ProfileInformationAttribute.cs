/*
 * Class-level attribute carrying a profile's version, icon and acronym as strings.
 */
using System;

namespace MelmeTec.Profiles.Components
{
  [AttributeUsage(AttributeTargets.Class)]
  public class ProfileInformationAttribute : Attribute
  {
    public string Version { get; set; }
    public string Icon { get; set; }
    public string Acronym { get; set; }
  }
}
