/*
 * Plain data carriers for API calls, with settable properties and no logic. They cover inputs for
 * creating a user with a password and for changing, resetting and setting a password, plus
 * descriptions of documentation files, directories and repositories. ActivitiesInfo groups
 * activities with their modules, standalone apps, checklists, schemas, groups, functions, external
 * connections and documentation repositories.
 */
using System;
using System.Collections.Generic;

namespace PrilaNex.AppModel.Api
{
  public class NewUserInfo : UserInfo
  {
    public string Password { set; get; }
    public bool ForcePasswordChange { set; get; }
  }

  public class ChangePasswordInfo
  {
    public string Password { set; get; }
    public string NewPassword { set; get; }
  }

  public class ResetPasswordInfo
  {
    public string Token { set; get; }
    public string UserName { set; get; }
    public string Password { set; get; }
  }

  /// <summary>
  /// Inherits whatever SecurityActionInput carries and adds the target user, the new password and
  /// whether a change is forced at next use.
  /// </summary>
  public class SetNewPasswordInfo : SecurityActionInput
  {
    public string UserName { set; get; }
    public string Password { set; get; }
    public bool ForcePasswordChange { set; get; }
  }

  public class DocFileInfo
  {
    public string RelFileName { set; get; }
    public string Title { set; get; }
    public string AccessRight { set; get; }
    /// <summary>
    /// Order is held as a string here, unlike the integer Order of StandaloneAppNav.
    /// </summary>
    public string Order { set; get; }
  }

  public class DocDirInfo
  {
    /// <summary>
    /// Index describes the directory's own page, and Links lists the files beneath it.
    /// </summary>
    public DocFileInfo Index { set; get; }
    public List<DocFileInfo> Links { set; get; }
  }

  public class DocsRepoInfo
  {
    public string DirectoryName { set; get; }
    public DocFileInfo Index { set; get; }
  }

  public class StandaloneAppIndex
  {
    public StandaloneAppNav HostNavigation { set; get; }
  }

  public class StandaloneAppNav
  {
    public string Module { set; get; }
    public string Title { set; get; }
    public string Right { set; get; }
    public int Order { set; get; }
  }

  public class ActivitiesInfo
  {
    public List<Activity> Activities { set; get; }
    public Dictionary<string, AvaModuleInfo> AvaModules { set; get; }
    public Dictionary<string, StandaloneAppNav> StandaloneApps { set; get; }
    public List<Checklist> Checklists { set; get; }
    public List<ActivitySchema> Schemas { set; get; }
    public List<ActivityGroup> Groups { set; get; }
    public List<ActivityFunction> Functions { set; get; }
    public List<ExternalConnection> ExternalConnections { set; get; }
    public List<DocsRepoInfo> DocsRepos { set; get; }
  }
}
