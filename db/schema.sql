create table ClusteringResults (TaskName nvarchar(200) not null, Data ntext not null);
create table Terms (TermID int not null, Phrase nvarchar(200) not null);
create table TermFreqs (ProjID int not null, TermID int not null, TermFreq int not null);
create table Documents (DocID int, DocTitle nvarchar(200));
