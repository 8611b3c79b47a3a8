{ Compiles the .hhp project named on the command line as chmcmd --no-html-scan does, with Free
  Pascal's own CHM units. chmcmd 3.2.2 names each topic of the context map ([ALIAS] and [MAP]) by
  the project folder's absolute path; a project not loaded from a file has no folder, so here each
  topic id maps to its page as the file stores it (/2.htm). }
program chmbuild;

uses SysUtils, Classes, chmfilewriter;

var
  project, chm: TChmProject;
  output: TFileStream;
begin
  project := TChmProject.Create;
  project.LoadFromhhp(ParamStr(1), False);
  chm := TChmProject.Create;
  chm.FileName := project.FileName; // the pages are read from the project's folder
  chm.Files := project.Files;
  chm.Title := project.Title;
  chm.DefaultPage := project.DefaultPage;
  chm.MakeBinaryIndex := project.MakeBinaryIndex;
  output := TFileStream.Create(project.ProjectDir + project.OutputFileName, fmCreate);
  chm.WriteChm(output);
  output.Free;
end.
