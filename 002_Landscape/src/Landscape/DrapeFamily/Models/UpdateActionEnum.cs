/*
 * Update choices: update all, select items to update, or update the selected ones.
 */
namespace Landscape.DrapeFamily.Models;

internal enum UpdateActionEnum { UpdateAll, SelectToUpdate, UpdateSelected }
