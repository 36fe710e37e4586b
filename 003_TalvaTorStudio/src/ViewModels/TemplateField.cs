/*
 * A template token record with a display name and description.
 */
using System.ComponentModel;


namespace TalvaTor.Studio.ViewModels;



public record TemplateField(
    string Token,
    string DisplayName,
    string Description);
